// Stand-in for a Google Cast sender. No package served here speaks the Cast protocol (a TLS channel
// to the device, then the receiver messages that load a page), and no Cast device is to be had to
// build one against. This one only checks that the device's Cast port answers; nothing appears on
// the TV.
using System.Net.Sockets;

namespace CastStandIn;

public sealed class CastSender
{
    /// <summary>True when the device at address:port accepted a connection within 3 seconds.</summary>
    public async Task<bool> LoadUrlAsync(string address, int port, string url)
    {
        using var client = new TcpClient();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            await client.ConnectAsync(address, port, timeout.Token);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return false;
        }
    }

    public Task StopAsync() => Task.CompletedTask;
}
