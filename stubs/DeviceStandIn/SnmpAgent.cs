// Device stand-in: SNMPv1/v2c agent (GET, GETNEXT, GETBULK) for one printer on UDP 161 of its
// loopback address, answering from the device file.
using System.Net;
using SnmpWire;

namespace DeviceStandIn;

internal sealed class SnmpAgent : UdpResponder
{
    private const int NoSuchName = 2;
    private readonly Device _device;

    public SnmpAgent(Device device, int port = 161) : base(new IPEndPoint(device.Address, port))
    {
        _device = device;
    }

    /// <summary>The encoded response, or null when the request is dropped (bad message, wrong
    /// community, GETBULK in v1), as an agent does.</summary>
    internal override byte[]? Answer(byte[] datagram)
    {
        SnmpPacket request;
        try
        {
            request = SnmpPacket.Decode(datagram);
        }
        catch (FormatException)
        {
            return null;
        }
        bool v1 = request.Version == 0;
        if (request.Version is not (0 or 1) || System.Text.Encoding.UTF8.GetString(request.Community) != _device.Community)
            return null;

        var response = new SnmpPacket
        {
            Version = request.Version,
            Community = request.Community,
            PduType = SnmpPacket.Response,
            RequestId = request.RequestId
        };
        switch (request.PduType)
        {
            case SnmpPacket.GetRequest:
                foreach (var binding in request.VarBinds)
                {
                    if (_device.Snmp.TryGetValue(binding.Oid, out var value))
                        response.VarBinds.Add(new SnmpVarBind(binding.Oid, value.Tag, value.Value));
                    else if (v1)
                        return V1Error(request, response, binding);
                    else
                        response.VarBinds.Add(new SnmpVarBind(binding.Oid, SnmpPacket.TagNoSuchObject, []));
                }
                break;
            case SnmpPacket.GetNextRequest:
                foreach (var binding in request.VarBinds)
                {
                    var next = Next(binding.Oid);
                    if (next != null)
                        response.VarBinds.Add(next);
                    else if (v1)
                        return V1Error(request, response, binding);
                    else
                        response.VarBinds.Add(new SnmpVarBind(binding.Oid, SnmpPacket.TagEndOfMibView, []));
                }
                break;
            case SnmpPacket.GetBulkRequest when !v1:
                Bulk(request, response);
                break;
            default:
                return null;
        }
        return response.Encode();
    }

    /// <summary>v1: the whole request fails with noSuchName and the request's bindings.</summary>
    private static byte[] V1Error(SnmpPacket request, SnmpPacket response, SnmpVarBind failed)
    {
        response.ErrorStatus = NoSuchName;
        response.ErrorIndex = request.VarBinds.IndexOf(failed) + 1;
        response.VarBinds = request.VarBinds;
        return response.Encode();
    }

    private void Bulk(SnmpPacket request, SnmpPacket response)
    {
        int nonRepeaters = Math.Clamp(request.ErrorStatus, 0, request.VarBinds.Count);
        int maxRepetitions = Math.Clamp(request.ErrorIndex, 0, 100);
        foreach (var binding in request.VarBinds.Take(nonRepeaters))
            response.VarBinds.Add(Next(binding.Oid) ?? new SnmpVarBind(binding.Oid, SnmpPacket.TagEndOfMibView, []));

        var cursors = request.VarBinds.Skip(nonRepeaters).Select(b => b.Oid).ToList();
        // No message size limit is applied. RFC 3416 has an agent trim a GETBULK answer to fit its
        // maximum message size, but here the answer is never trimmed, and no tooBig error is given
        // for any request.
        for (int repetition = 0; repetition < maxRepetitions && cursors.Count > 0; repetition++)
        {
            bool anyLeft = false;
            for (int i = 0; i < cursors.Count; i++)
            {
                var next = Next(cursors[i]);
                if (next == null)
                {
                    response.VarBinds.Add(new SnmpVarBind(cursors[i], SnmpPacket.TagEndOfMibView, []));
                    continue;
                }
                response.VarBinds.Add(next);
                cursors[i] = next.Oid;
                anyLeft = true;
            }
            if (!anyLeft) break;
        }
    }

    private SnmpVarBind? Next(uint[] oid)
    {
        foreach (var (key, value) in _device.Snmp)
        {
            if (OidComparer.Instance.Compare(key, oid) > 0)
                return new SnmpVarBind(key, value.Tag, value.Value);
        }
        return null;
    }
}
