namespace DealOrNoDeal.Services;

/// <summary>A Google Cast device found on the LAN by mDNS: its friendly name and where its Cast port is.</summary>
public sealed record ChromecastDevice(string Name, string Address, int Port);
