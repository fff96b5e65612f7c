/*
 * Immutable descriptors used by the enterprise profile selector. A profile ties exact sysObjectIDs
 * or enterprise numbers to a validation OID and enterprise root OIDs, with a priority for
 * ordering. A match records which profile fired, how it fired and on what value, and a fallback
 * target carries the OIDs derived from a manufacturer name. The constructors normalize input lists
 * so ordinal lookups against normalized sysObjectIDs line up.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlroDor.Core.Services
{
    public sealed class SnmpEnterpriseProfile
    {
        public SnmpEnterpriseProfile(
            string profileId,
            IEnumerable<string> matchSysObjectIds,
            IEnumerable<int> matchEnterpriseNumbers,
            string validationOid,
            IEnumerable<string> enterpriseRootOids,
            int priority,
            string description)
        {
            ProfileId = profileId;
            // The lists are normalized on construction. ProfileId, ValidationOid and Description
            // are stored exactly as given.
            MatchSysObjectIds = NormalizeOids(matchSysObjectIds);
            // A null argument becomes an empty list, and repeated numbers collapse to one.
            MatchEnterpriseNumbers = (matchEnterpriseNumbers ?? Array.Empty<int>()).Distinct().ToArray();
            ValidationOid = validationOid;
            EnterpriseRootOids = NormalizeOids(enterpriseRootOids);
            Priority = priority;
            Description = description;
        }

        public string ProfileId { get; }
        public IReadOnlyList<string> MatchSysObjectIds { get; }
        public IReadOnlyList<int> MatchEnterpriseNumbers { get; }
        public string ValidationOid { get; }
        public IReadOnlyList<string> EnterpriseRootOids { get; }
        public int Priority { get; }
        public string Description { get; }

        /// <summary>
        /// Drops blank or null entries, trims, strips leading dots, then removes exact duplicates.
        /// For example [" .1.3.6.1.4.1.11 ", "1.3.6.1.4.1.11", null] becomes ["1.3.6.1.4.1.11"].
        /// This mirrors the selector's own OID normalization.
        /// </summary>
        private static IReadOnlyList<string> NormalizeOids(IEnumerable<string>? oids)
        {
            return (oids ?? Array.Empty<string>())
                .Where(oid => !string.IsNullOrWhiteSpace(oid))
                .Select(oid => oid.Trim().TrimStart('.'))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
    }

    /// <summary>
    /// MatchedValue holds the normalized sysObjectID for exact matches, and the enterprise number
    /// as decimal text, such as "1248", for number matches.
    /// </summary>
    public sealed class SnmpEnterpriseProfileMatch
    {
        public SnmpEnterpriseProfileMatch(
            SnmpEnterpriseProfile profile,
            SnmpEnterpriseProfileMatchKind matchKind,
            string matchedValue)
        {
            Profile = profile;
            MatchKind = matchKind;
            MatchedValue = matchedValue;
        }

        public SnmpEnterpriseProfile Profile { get; }
        public SnmpEnterpriseProfileMatchKind MatchKind { get; }
        public string MatchedValue { get; }
    }

    /// <summary>
    /// The selector builds these from a manufacturer name, setting EnterpriseRootOid to the
    /// enterprise number appended to 1.3.6.1.4.1.
    /// </summary>
    public sealed class SnmpEnterpriseFallbackTarget
    {
        public SnmpEnterpriseFallbackTarget(
            int enterpriseNumber,
            string validationOid,
            string enterpriseRootOid,
            string manufacturer)
        {
            EnterpriseNumber = enterpriseNumber;
            ValidationOid = validationOid;
            EnterpriseRootOid = enterpriseRootOid;
            Manufacturer = manufacturer;
        }

        public int EnterpriseNumber { get; }
        public string ValidationOid { get; }
        public string EnterpriseRootOid { get; }
        public string Manufacturer { get; }
    }
}
