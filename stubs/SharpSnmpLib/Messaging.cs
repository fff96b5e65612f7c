// Replacement for Lextm.SharpSnmpLib.Messaging: SNMPv1/v2c GET, GETNEXT walk and GETBULK over UDP,
// only the members SYDATRA calls, written from its callers.
using System.Net;
using System.Net.Sockets;
using SnmpWire;

namespace Lextm.SharpSnmpLib.Messaging;

public enum WalkMode
{
    Default,
    WithinSubtree
}

/// <summary>
/// Empty in this stub, whereas SharpSnmpLib's ISnmpMessage exposes members such as Version and
/// ToBytes. Here Pdu and GetResponse cast the message to IWireMessage, so a message of any other
/// class throws InvalidCastException.
/// </summary>
public interface ISnmpMessage
{
}

internal interface IWireMessage
{
    SnmpPacket Packet { get; }
}

public class OperationException : SnmpException
{
    public OperationException(string message) : base(message)
    {
    }
}

public sealed class TimeoutException : OperationException
{
    public TimeoutException(string message) : base(message)
    {
    }
}

public sealed class ErrorException : OperationException
{
    private ErrorException(string message, ISnmpMessage body) : base(message) => Body = body;

    public ISnmpMessage Body { get; }

    public static ErrorException Create(string message, IPAddress agent, ISnmpMessage body)
    {
        var status = body.Pdu().ErrorStatus.ToInt32();
        return new ErrorException($"{message}: error status {status} from {agent}", body);
    }
}

public sealed class GetNextRequestMessage : ISnmpMessage, IWireMessage
{
    public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
    {
        Packet = Messenger.CreateRequest(SnmpPacket.GetNextRequest, requestId, version, community, variables);
    }

    SnmpPacket IWireMessage.Packet => Packet;

    private SnmpPacket Packet { get; }
}

public sealed class GetBulkRequestMessage : ISnmpMessage, IWireMessage
{
    public GetBulkRequestMessage(int requestId, VersionCode version, OctetString community, int nonRepeaters, int maxRepetitions, IList<Variable> variables)
    {
        if (version == VersionCode.V1) throw new NotSupportedException("GETBULK needs SNMPv2c");
        Packet = Messenger.CreateRequest(SnmpPacket.GetBulkRequest, requestId, version, community, variables);
        Packet.ErrorStatus = nonRepeaters;
        Packet.ErrorIndex = maxRepetitions;
    }

    SnmpPacket IWireMessage.Packet => Packet;

    private SnmpPacket Packet { get; }
}

internal sealed class WireMessage : ISnmpMessage, IWireMessage
{
    public WireMessage(SnmpPacket packet) => Packet = packet;

    public SnmpPacket Packet { get; }
}

internal sealed class Pdu : ISnmpPdu
{
    public Pdu(SnmpPacket packet)
    {
        ErrorStatus = new Integer32(packet.ErrorStatus);
        Variables = packet.VarBinds.Select(Variable.FromVarBind).ToList();
    }

    public Integer32 ErrorStatus { get; }

    public IList<Variable> Variables { get; }
}

public static class SnmpMessageExtension
{
    public static ISnmpPdu Pdu(this ISnmpMessage message) => new Pdu(((IWireMessage)message).Packet);

    /// <summary>
    /// Sends the request and waits for the response with the same request id; other datagrams
    /// are ignored. Throws TimeoutException when none comes in time. An error status in the
    /// response is left to the caller.
    /// </summary>
    public static ISnmpMessage GetResponse(this ISnmpMessage request, int timeout, IPEndPoint receiver)
    {
        var packet = ((IWireMessage)request).Packet;
        using var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.SendTo(packet.Encode(), receiver);
        var deadline = Environment.TickCount64 + Math.Max(timeout, 1);
        var buffer = new byte[65535];
        while (true)
        {
            var remaining = deadline - Environment.TickCount64;
            if (remaining <= 0 || !socket.Poll((int)Math.Min(remaining * 1000, int.MaxValue), SelectMode.SelectRead))
                throw new TimeoutException($"no response from {receiver} within {timeout} ms");
            int length;
            try
            {
                length = socket.Receive(buffer);
            }
            catch (SocketException)
            {
                // An ICMP port-unreachable surfaces as a reset; keep waiting like a silent host.
                continue;
            }
            SnmpPacket response;
            try
            {
                response = SnmpPacket.Decode(buffer[..length]);
            }
            catch (FormatException)
            {
                continue;
            }
            if (response.PduType == SnmpPacket.Response && response.RequestId == packet.RequestId)
                return new WireMessage(response);
        }
    }
}

public static class Messenger
{
    private static int _requestId = Random.Shared.Next(1, 1 << 24);

    public static int NextRequestId => Interlocked.Increment(ref _requestId);

    /// <summary>
    /// One GET request carrying every variable; an error status in the response (in v1, any
    /// missing OID) throws ErrorException.
    /// </summary>
    public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
    {
        var request = new WireMessage(CreateRequest(SnmpPacket.GetRequest, NextRequestId, version, community, variables));
        var response = request.GetResponse(timeout, endpoint);
        var pdu = response.Pdu();
        if (pdu.ErrorStatus.ToInt32() != 0)
            throw ErrorException.Create("error in response", endpoint.Address, response);
        return pdu.Variables;
    }

    /// <summary>
    /// GETNEXT walk from table, adding each variable to list while it stays inside the subtree
    /// (WithinSubtree) and its OID increases; stops at a v1 noSuchName and at endOfMibView.
    /// Returns the number of variables added.
    /// </summary>
    public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
    {
        int added = 0;
        var current = table;
        while (true)
        {
            var request = new GetNextRequestMessage(NextRequestId, version, community, new List<Variable> { new(current) });
            var response = request.GetResponse(timeout, endpoint);
            var pdu = response.Pdu();
            var status = pdu.ErrorStatus.ToInt32();
            if (status == (int)ErrorCode.NoSuchName) return added;
            if (status != 0) throw ErrorException.Create("error in response", endpoint.Address, response);
            if (pdu.Variables.Count == 0) return added;

            var next = pdu.Variables[0];
            if (next.Data is EndOfMibView || next.Id.CompareTo(current) <= 0) return added;
            if (mode == WalkMode.WithinSubtree && !next.Id.IsWithin(table)) return added;
            list.Add(next);
            added++;
            current = next.Id;
        }
    }

    internal static SnmpPacket CreateRequest(byte pduType, int requestId, VersionCode version, OctetString community, IList<Variable> variables)
    {
        if (version == VersionCode.V3) throw new NotSupportedException("SNMPv3 is not supported");
        return new SnmpPacket
        {
            Version = (int)version,
            Community = community.GetRaw(),
            PduType = pduType,
            RequestId = requestId,
            VarBinds = variables.Select(v => v.ToVarBind()).ToList()
        };
    }
}
