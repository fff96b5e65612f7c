/*
 * Resolves a printer's identity (manufacturer, model and serial number) over SNMP and packages it
 * as a PrinterDiscoverySnapshot. Query tries each community string in turn. For each one, Probe
 * sends targeted GETs: the system description, an identity gate, a model batch, a vendor and
 * detail batch, then an optional serial fallback, and hands the gathered PrinterIdentityInput to
 * the resolver. If that fails and walking is enabled, ProbeByWalk walks three subtrees and fills
 * the same kind of input from the walk results. The first successful identity is returned; an
 * unparseable address or no success at all gives an empty, unreachable snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Lextm.SharpSnmpLib;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    public sealed class SnmpDeviceClient
    {
        private readonly SnmpCommunicationService _communication;
        private readonly PrinterIdentityResolver _identityResolver;
        private readonly PrinterModelParsingService _parsingService;

        /// <summary>
        /// The parameterless constructor wires default communication and resolver instances,
        /// passing null to the resolver. The parsing service is filled in by the main constructor.
        /// </summary>
        public SnmpDeviceClient()
            : this(
                new SnmpCommunicationService(),
                new PrinterIdentityResolver(null),
                null)
        {
        }

        public SnmpDeviceClient(
            SnmpCommunicationService communication,
            PrinterIdentityResolver identityResolver,
            PrinterModelParsingService? parsingService = null)
        {
            _communication = communication;
            _identityResolver = identityResolver;
            // A null parsing service is replaced by a fresh default instance, so the identity gate
            // can always call it.
            _parsingService = parsingService ?? new PrinterModelParsingService();
        }

        public PrinterDiscoverySnapshot Query(
            string networkAddress,
            IEnumerable<string>? communities = null,
            SnmpQueryVersion version = SnmpQueryVersion.V1,
            int timeoutMilliseconds = 3000,
            bool enableWalkFallback = false)
        {
            // Text that isn't a literal IP address, such as a host name, is not resolved. It
            // returns the empty snapshot, keeping the original text as its address.
            if (!IPAddress.TryParse(networkAddress, out var ipAddress))
            {
                return Empty(networkAddress);
            }

            // Community strings are cleaned before use: blanks are dropped, whitespace is trimmed
            // and exact case-sensitive duplicates are removed, keeping the first-seen order. For
            // example [" public ", "public", ""] becomes just ["public"], so the device is probed
            // once.
            var candidates = (communities ?? Array.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // When the caller supplies nothing usable, the single community "public" is tried.
            if (candidates.Count == 0)
            {
                candidates.Add("public");
            }

            // Each community gets a targeted probe first. The walk runs only when that probe fails
            // and the caller enabled it, and the next community is tried only after both attempts
            // fail.
            foreach (var candidate in candidates)
            {
                var input = Probe(ipAddress, candidate, version, timeoutMilliseconds);
                var identity = _identityResolver.Resolve(input);
                if (identity.IsSuccess)
                {
                    return CreateSnapshot(networkAddress, identity, true);
                }

                if (enableWalkFallback)
                {
                    input = ProbeByWalk(ipAddress, candidate, version, timeoutMilliseconds);
                    identity = _identityResolver.Resolve(input);
                    if (identity.IsSuccess)
                    {
                        return CreateSnapshot(networkAddress, identity, true);
                    }
                }
            }

            // Reached when every community failed. The snapshot then reports the device as
            // unreachable, even if it answered with an identity the resolver rejected.
            return Empty(networkAddress);
        }

        /// <summary>
        /// Each GET batch builds on earlier ones: the detail batch asks for sysObjectID only when
        /// the gate left it blank. The serial fallback runs only when the standard serial is blank,
        /// and it picks OIDs from the manufacturer resolved so far.
        /// </summary>
        private PrinterIdentityInput Probe(IPAddress ipAddress, string communityText, SnmpQueryVersion version, int timeoutMilliseconds)
        {
            // Device 타입에 상관없이
            // 모델(Device Info OIDs) -> 제조사(Vendor Info OIDs) -> 시리얼(Serial Info OIDs) 요청
            var endpoint = new IPEndPoint(ipAddress, 161);
            var community = new OctetString(communityText);
            var systemDescription = _communication.GetSnmpValue(
                endpoint,
                community,
                "1.3.6.1.2.1.1.1.0",
                timeoutMilliseconds);

            var input = new PrinterIdentityInput
            {
                SysDescr = systemDescription
            };
            // When the gate rejects the device, even the system description already read is
            // discarded, so the resolver receives an empty input and fails.
            if (!ShouldContinueByIdentityGate(endpoint, community, systemDescription, timeoutMilliseconds, out var sysObjectId))
            {
                return new PrinterIdentityInput();
            }
            input.SysObjectId = sysObjectId;

            // The host resources device description OID rides along in the model batch but is kept
            // out of the model ranking. ModelName takes the first non-blank value in
            // candidate-list order, so that order sets priority.
            var modelCandidateOids = PrinterOidConstants.Standard.ModelNameGetCandidates
                .Concat(new[] { "1.3.6.1.2.1.25.3.2.1.3.1" })
                .ToArray();
            var modelValues = _communication.GetSnmpValuesIndividuallyWithFallback(
                endpoint,
                community,
                modelCandidateOids,
                timeoutMilliseconds);
            input.ModelName = FirstValue(PrinterOidConstants.Standard.ModelNameGetCandidates.Select(oid => modelValues.TryGetValue(oid, out var value) ? value : null));
            input.HrDeviceDescr = modelValues.TryGetValue("1.3.6.1.2.1.25.3.2.1.3.1", out var hrDeviceDescr) ? hrDeviceDescr : null;

            // sysObjectID is re-requested here only when the gate returned it blank. That happens
            // whenever the system description already named a known manufacturer, because the gate
            // then skips that GET.
            var detailCandidateOids = PrinterOidConstants.Standard.VendorNameGetCandidates
                .Concat(new[]
                {
                    "1.3.6.1.2.1.43.5.1.1.16.1",
                    "1.3.6.1.2.1.43.5.1.1.17.1"
                })
                .Concat(string.IsNullOrWhiteSpace(input.SysObjectId) ? new[] { "1.3.6.1.2.1.1.2.0" } : Array.Empty<string>())
                .ToArray();
            var detailValues = _communication.GetSnmpValuesIndividuallyWithFallback(
                endpoint,
                community,
                detailCandidateOids,
                timeoutMilliseconds);

            input.VendorName = FirstValue(PrinterOidConstants.Standard.VendorNameGetCandidates.Select(oid => detailValues.TryGetValue(oid, out var value) ? value : null));
            if (string.IsNullOrWhiteSpace(input.SysObjectId))
            {
                input.SysObjectId = detailValues.TryGetValue("1.3.6.1.2.1.1.2.0", out var detectedSysObjectId) ? detectedSysObjectId : null;
            }

            input.PrtGeneralName = detailValues.TryGetValue("1.3.6.1.2.1.43.5.1.1.16.1", out var prtGeneralName) ? prtGeneralName : null;
            input.SerialNumber = detailValues.TryGetValue("1.3.6.1.2.1.43.5.1.1.17.1", out var reliableSerialNumber)
                ? PrinterSerialNumberHelper.NormalizeReliableSerialNumber(reliableSerialNumber)
                : null;

            // Manufacturer-specific serial OIDs are queried only when the standard serial is
            // missing or blank after normalization. Each candidate is normalized before the first
            // non-blank one is taken, so a candidate whose normalized value is blank lets the next
            // one win.
            if (string.IsNullOrWhiteSpace(input.SerialNumber))
            {
                var manufacturer = _identityResolver.ResolveManufacturer(input);
                var serialCandidateOids = PrinterOidConstants.GetSerialNumberFallbackCandidates(
                    manufacturer,
                    input.SysObjectId
                ).ToArray();

                var serialValues = _communication.GetSnmpValuesIndividuallyWithFallback(
                    endpoint,
                    community,
                    serialCandidateOids,
                    timeoutMilliseconds);

                input.SerialNumber = FirstValue(
                    serialCandidateOids
                        .Select(oid => serialValues.TryGetValue(oid, out var value) ? value : null)
                        .Select(PrinterSerialNumberHelper.NormalizeReliableSerialNumber));
            }

            return input;
        }

        /// <summary>
        /// A blank description stops the probe. A manufacturer recognised from the description
        /// passes with no further traffic and leaves sysObjectId null. Otherwise sysObjectID is
        /// fetched, and the device passes only if its enterprise number maps to a manufacturer
        /// name. The fetched value comes back through the out parameter even on failure, but Probe
        /// drops it then.
        /// </summary>
        private bool ShouldContinueByIdentityGate(IPEndPoint endpoint, OctetString community, string? sysDescr, int timeoutMilliseconds, out string? sysObjectId)
        {
            sysObjectId = null;
            if (string.IsNullOrWhiteSpace(sysDescr))
            {
                return false;
            }

            var parsed = _parsingService.ParseDeviceInfo(sysDescr);
            if (_parsingService.IsKnownManufacturer(parsed.Manufacturer))
            {
                return true;
            }

            sysObjectId = _communication.GetSnmpValue(endpoint, community, "1.3.6.1.2.1.1.2.0", timeoutMilliseconds);
            return !string.IsNullOrWhiteSpace(PrinterOidConstants.GetManufacturerByEnterpriseNumber(PrinterOidConstants.ParseEnterpriseNumber(sysObjectId)));
        }

        /// <summary>
        /// Walks the three subtrees one after another, blocking on each walk, and copies every
        /// returned OID into one dictionary; a repeated OID overwrites the earlier value. The local
        /// FirstValue below shadows the static helper, so each FirstValue call in the initializer
        /// searches these walk results, not the candidate strings.
        /// </summary>
        private PrinterIdentityInput ProbeByWalk(IPAddress ipAddress, string community, SnmpQueryVersion version, int timeoutMilliseconds)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            var baseOids = new[]
            {
                "1.3.6.1.2.1.1",
                "1.3.6.1.2.1.25.3.2",
                "1.3.6.1.2.1.43.5.1.1"
            };

            foreach (var baseOid in baseOids)
            {
                var walked = _communication.WalkAsync(
                        ipAddress.ToString(),
                        community,
                        baseOid,
                        ToSharpSnmpVersion(version),
                        timeoutMilliseconds)
                    .GetAwaiter()
                    .GetResult();
                foreach (var item in walked)
                {
                    values[item.OID] = item.Value;
                }
            }

            // SerialNumber is normalized as in Probe, but no manufacturer-specific serial fallback
            // runs on this path.
            return new PrinterIdentityInput
            {
                SysDescr = FirstValue(new[] { "1.3.6.1.2.1.1.1.0" }),
                HrDeviceDescr = FirstValue(new[] { "1.3.6.1.2.1.25.3.2.1.3.1" }),
                PrtGeneralName = FirstValue(new[] { "1.3.6.1.2.1.43.5.1.1.16.1" }),
                VendorName = FirstValue(PrinterOidConstants.Standard.VendorNameWalkCandidates),
                ModelName = FirstValue(PrinterOidConstants.Standard.ModelNameWalkCandidates),
                SysObjectId = FirstValue(new[] { "1.3.6.1.2.1.1.2.0" }),
                SerialNumber = PrinterSerialNumberHelper.NormalizeReliableSerialNumber(FirstValue(new[] { "1.3.6.1.2.1.43.5.1.1.17.1" }))
            };

            // Looks up each candidate as an exact key or as the root of a subtree (a key starting
            // with the candidate plus a dot), taking the shortest matching key with a non-blank
            // value. The dot keeps a candidate ending in "3.1" from matching a key ending in
            // "3.10". Candidates are tried in order, and the result is trimmed.
            string? FirstValue(IEnumerable<string> candidates)
            {
                foreach (var candidate in candidates)
                {
                    var value = values
                        .Where(pair => pair.Key == candidate || pair.Key.StartsWith(candidate + ".", StringComparison.Ordinal))
                        .OrderBy(pair => pair.Key.Length)
                        .Select(pair => pair.Value)
                        .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The caller always passes true for isReachable. The trailing positional arguments are
        /// fixed at false and null.
        /// </summary>
        private static PrinterDiscoverySnapshot CreateSnapshot(string networkAddress, PrinterIdentityResult identity, bool isReachable)
        {
            return new PrinterDiscoverySnapshot(
                networkAddress,
                identity.Manufacturer,
                identity.Model,
                identity.SerialNumber,
                isReachable,
                identity.IsSuccess,
                false,
                null,
                null,
                null,
                null,
                null);
        }

        /// <summary>
        /// Only the address is kept; every flag is false and every other field is null.
        /// </summary>
        private static PrinterDiscoverySnapshot Empty(string networkAddress)
        {
            return new PrinterDiscoverySnapshot(
                networkAddress,
                null,
                null,
                null,
                false,
                false,
                false,
                null,
                null,
                null,
                null,
                null);
        }

        /// <summary>
        /// Returns the first non-blank value trimmed, or null when the sequence is empty or all
        /// blank. Callers order candidates by priority.
        /// </summary>
        private static string? FirstValue(IEnumerable<string> values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
        }

        /// <summary>
        /// Only V2 maps to SNMP v2; every other value walks with v1.
        /// </summary>
        private static VersionCode ToSharpSnmpVersion(SnmpQueryVersion version)
        {
            return version == SnmpQueryVersion.V2
                ? VersionCode.V2
                : VersionCode.V1;
        }
    }
}
