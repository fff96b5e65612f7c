/*
 * Holds the fixed table of enterprise profiles that the selector filters and sorts. Lower Priority
 * values sort first, so the one exact-sysObjectID profile outranks the enterprise-number profiles.
 * Several profiles share one validation OID and root.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using AlroDor.Core.Models;

namespace AlroDor.Core.Services
{
    public static class SnmpEnterpriseProfileRegistry
    {
        /// <summary>
        /// The table is built once and shared; GetProfiles returns this same instance on every
        /// call. If sysObjectID "1.3.6.1.4.1.29999.1" parses to enterprise 29999, the selector
        /// returns the priority-10 exact profile, then the priority-90 number profile. These
        /// validation OIDs are repeated as literals in the selector's manufacturer fallback, so a
        /// change needs making in both places.
        /// </summary>
        private static readonly IReadOnlyList<SnmpEnterpriseProfile> Profiles = new[]
        {
            new SnmpEnterpriseProfile(
                "hp-officejetpro-8600-n911",
                new[] { "1.3.6.1.4.1.29999.1" },
                Array.Empty<int>(),
                "1.3.6.1.4.1.11.2.3.9.1.1.7.0",
                new[] { "1.3.6.1.4.1.11" },
                10,
                "HP OfficeJet Pro 8600 계열 sysObjectID를 HP enterprise 11 확장으로 연결"),
            new SnmpEnterpriseProfile(
                "hp-enterprise29999",
                Array.Empty<string>(),
                new[] { 29999 },
                "1.3.6.1.4.1.11.2.3.9.1.1.7.0",
                new[] { "1.3.6.1.4.1.11" },
                90,
                "HP 29999 계열 sysObjectID를 HP enterprise 11 확장으로 연결"),
            new SnmpEnterpriseProfile(
                "hp-enterprise11",
                Array.Empty<string>(),
                new[] { 11 },
                "1.3.6.1.4.1.11.2.3.9.1.1.7.0",
                new[] { "1.3.6.1.4.1.11" },
                100,
                "HP enterprise 11 전용 확장"),
            new SnmpEnterpriseProfile(
                "epson-enterprise1248",
                Array.Empty<string>(),
                new[] { 345, 1248 },
                "1.3.6.1.4.1.1248.1.2.2.1.1.1.2.1",
                new[] { "1.3.6.1.4.1.1248" },
                120,
                "Epson 확장 OID 수집"),
            new SnmpEnterpriseProfile(
                "canon-enterprise1602",
                Array.Empty<string>(),
                new[] { 1065, 1552, 1602, 5502 },
                "1.3.6.1.4.1.1602.1.1.1.1.0",
                new[] { "1.3.6.1.4.1.1602" },
                130,
                "Canon 확장 OID 수집")
        };

        public static IReadOnlyList<SnmpEnterpriseProfile> GetProfiles() => Profiles;
    }
}
