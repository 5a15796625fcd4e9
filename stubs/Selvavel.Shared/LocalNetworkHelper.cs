// Stand-in for the maker's shared library (Selvavel.Shared), which is not to be had.
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Selvavel.Shared;

public static class LocalNetworkHelper
{
    /// <summary>This machine's IPv4 address on the local network, for URLs other devices open.</summary>
    public static string GetLocalIPv4()
    {
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        return address?.ToString() ?? "localhost";
    }
}
