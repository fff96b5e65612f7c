using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SYDATRA.Services
{
    /// <summary>
    /// Turns the scan target typed in the window into the addresses to probe.
    /// </summary>
    public class PrinterSearchService
    {
        /// <summary>
        /// One IPv4 address ("192.0.2.10"), a range of the last part ("192.0.2.10-20"), or blank
        /// for every host of this PC's own IPv4 subnet (at most its /24). Anything else comes back
        /// with no address and the message to show.
        /// </summary>
        public (List<string> Addresses, string? ErrorMessage) ResolveTargetAddresses(string? targetText)
        {
            var text = (targetText ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                var subnet = GetLocalSubnetRangeText();
                return subnet != null
                    ? ResolveTargetAddresses(subnet)
                    : (new List<string>(), "이 PC의 네트워크 주소를 찾을 수 없습니다. 검색할 IP를 입력하세요.");
            }

            var parts = text.Split('-');
            if (parts.Length <= 2 && TryParseIPv4(parts[0].Trim(), out var first))
            {
                if (parts.Length == 1)
                {
                    return (new List<string> { first.ToString() }, null);
                }

                var bytes = first.GetAddressBytes();
                if (int.TryParse(parts[1].Trim(), out var last) && last >= bytes[3] && last <= 255)
                {
                    var prefix = $"{bytes[0]}.{bytes[1]}.{bytes[2]}.";
                    return (Enumerable.Range(bytes[3], last - bytes[3] + 1).Select(host => prefix + host).ToList(), null);
                }
            }

            return (new List<string>(), $"IP 주소 형식이 올바르지 않습니다: {text} (예: 192.168.0.10 또는 192.168.0.10-50)");
        }

        private static bool TryParseIPv4(string text, out IPAddress address)
        {
            return IPAddress.TryParse(text, out address!)
                && address.AddressFamily == AddressFamily.InterNetwork
                && text.Count(c => c == '.') == 3;
        }

        /// <summary>
        /// The hosts 1-254 of the /24 around the first IPv4 address of an active, non-loopback
        /// network adapter, as a target text ("192.0.2.1-254"); null when there is none.
        /// </summary>
        public string? GetLocalSubnetRangeText()
        {
            var local = NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                    && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address));
            if (local == null)
            {
                return null;
            }

            var bytes = local.GetAddressBytes();
            return $"{bytes[0]}.{bytes[1]}.{bytes[2]}.1-254";
        }
    }
}
