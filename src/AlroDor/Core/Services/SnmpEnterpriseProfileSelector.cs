/*
 * Chooses enterprise profiles for a device in two ways. SelectCandidates takes a sysObjectID and
 * returns registry profiles with exact matches first, then enterprise-number matches. Each group
 * is ordered by priority and then by id, and no profile appears twice.
 * GetManufacturerFallbackTargets starts from a manufacturer name instead, turning each of its
 * enterprise numbers into a target with a validation OID and a root OID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    public sealed class SnmpEnterpriseProfileSelector
    {
        /// <summary>
        /// Blank input returns an empty list. The exact pass runs first and fills seenProfiles, so
        /// a profile that matches both ways is reported once, as SysObjectIdExact. Without a
        /// parseable enterprise number, only the exact pass runs.
        /// </summary>
        public IReadOnlyList<SnmpEnterpriseProfileMatch> SelectCandidates(string? sysObjectId)
        {
            var normalizedSysObjectId = NormalizeOid(sysObjectId);
            if (string.IsNullOrWhiteSpace(normalizedSysObjectId))
            {
                return Array.Empty<SnmpEnterpriseProfileMatch>();
            }

            var enterpriseNumber = PrinterOidConstants.ParseEnterpriseNumber(normalizedSysObjectId);
            var results = new List<SnmpEnterpriseProfileMatch>();
            var seenProfiles = new HashSet<string>(StringComparer.Ordinal);

            foreach (var profile in SnmpEnterpriseProfileRegistry.GetProfiles()
                .Where(profile => profile.MatchSysObjectIds.Contains(normalizedSysObjectId, StringComparer.Ordinal))
                .OrderBy(profile => profile.Priority)
                .ThenBy(profile => profile.ProfileId, StringComparer.Ordinal))
            {
                if (!seenProfiles.Add(profile.ProfileId))
                {
                    continue;
                }

                results.Add(new SnmpEnterpriseProfileMatch(
                    profile,
                    SnmpEnterpriseProfileMatchKind.SysObjectIdExact,
                    normalizedSysObjectId));
            }

            if (enterpriseNumber.HasValue)
            {
                foreach (var profile in SnmpEnterpriseProfileRegistry.GetProfiles()
                    .Where(profile => profile.MatchEnterpriseNumbers.Contains(enterpriseNumber.Value))
                    .OrderBy(profile => profile.Priority)
                    .ThenBy(profile => profile.ProfileId, StringComparer.Ordinal))
                {
                    if (!seenProfiles.Add(profile.ProfileId))
                    {
                        continue;
                    }

                    results.Add(new SnmpEnterpriseProfileMatch(
                        profile,
                        SnmpEnterpriseProfileMatchKind.EnterpriseNumber,
                        enterpriseNumber.Value.ToString()));
                }
            }

            return results;
        }

        /// <summary>
        /// Blank names yield no targets. The trimmed name is sent to PrinterOidConstants for its
        /// enterprise numbers; repeats are skipped, and numbers with no known validation OID are
        /// dropped, so the result can be empty. Enterprise number 1248, for instance, gets the
        /// Epson validation OID and the root "1.3.6.1.4.1.1248".
        /// </summary>
        public IReadOnlyList<SnmpEnterpriseFallbackTarget> GetManufacturerFallbackTargets(string? manufacturer)
        {
            if (string.IsNullOrWhiteSpace(manufacturer))
            {
                return Array.Empty<SnmpEnterpriseFallbackTarget>();
            }

            var normalizedManufacturer = manufacturer.Trim();
            var results = new List<SnmpEnterpriseFallbackTarget>();
            var seenEnterpriseNumbers = new HashSet<int>();

            foreach (var enterpriseNumber in PrinterOidConstants.GetEnterpriseNumbers(normalizedManufacturer))
            {
                if (!seenEnterpriseNumbers.Add(enterpriseNumber))
                {
                    continue;
                }

                var validationOid = ResolveFallbackValidationOid(normalizedManufacturer, enterpriseNumber);
                if (string.IsNullOrWhiteSpace(validationOid))
                {
                    continue;
                }

                results.Add(new SnmpEnterpriseFallbackTarget(
                    enterpriseNumber,
                    validationOid,
                    $"1.3.6.1.4.1.{enterpriseNumber}",
                    normalizedManufacturer));
            }

            return results;
        }

        /// <summary>
        /// Null or blank input becomes empty, and " .1.3.6.1.4.1.11.2 " becomes "1.3.6.1.4.1.11.2".
        /// This is the same normalization SnmpEnterpriseProfile applies, so ordinal comparison with
        /// MatchSysObjectIds is consistent.
        /// </summary>
        private static string NormalizeOid(string? oid)
        {
            return string.IsNullOrWhiteSpace(oid) ? string.Empty : oid.Trim().TrimStart('.');
        }

        /// <summary>
        /// The checks run in order and the first hit wins. An HP name, or enterprise 11 or 29999,
        /// selects the HP OID whatever the number, so "HP" with 1602 still gets the HP OID. Epson
        /// is matched by number or by name, Canon by number only.
        /// </summary>
        private static string? ResolveFallbackValidationOid(string manufacturer, int enterpriseNumber)
        {
            if ((enterpriseNumber == 11 || enterpriseNumber == 29999)
                || manufacturer.Equals("HP", StringComparison.OrdinalIgnoreCase)
                || manufacturer.Equals("Hewlett-Packard", StringComparison.OrdinalIgnoreCase)
                || manufacturer.Equals("Hewlett Packard", StringComparison.OrdinalIgnoreCase))
            {
                return "1.3.6.1.4.1.11.2.3.9.1.1.7.0";
            }

            if ((enterpriseNumber == 345 || enterpriseNumber == 1248)
                || manufacturer.Equals("Epson", StringComparison.OrdinalIgnoreCase))
            {
                return "1.3.6.1.4.1.1248.1.2.2.1.1.1.2.1";
            }

            if (enterpriseNumber == 1065
                    || enterpriseNumber == 1552
                    || enterpriseNumber == 1602
                    || enterpriseNumber == 5502)
            {
                return "1.3.6.1.4.1.1602.1.1.1.1.0";
            }

            return null;
        }
    }
}
