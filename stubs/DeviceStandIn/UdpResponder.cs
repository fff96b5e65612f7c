// Device stand-in: a UDP service on one printer address that answers each datagram it can.
using System.Net;
using System.Net.Sockets;

namespace DeviceStandIn;

internal abstract class UdpResponder : IDisposable
{
    private readonly UdpClient _socket;
    private readonly Task _loop;

    protected UdpResponder(IPEndPoint endpoint)
    {
        _socket = new UdpClient(endpoint);
        _loop = Task.Run(LoopAsync);
    }

    /// <summary>The reply to send back to the sender, or null to drop the datagram.</summary>
    internal abstract byte[]? Answer(byte[] datagram);

    private async Task LoopAsync()
    {
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await _socket.ReceiveAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            var reply = Answer(received.Buffer);
            if (reply != null)
                await _socket.SendAsync(reply, received.RemoteEndPoint);
        }
    }

    public void Dispose()
    {
        _socket.Dispose();
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }
}
