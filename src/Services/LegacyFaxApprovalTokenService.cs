/*
 * Issues one-time approval tokens for deleting a legacy fax device and checks them later. Issue
 * records a snapshot of the device's name, port, driver and comment under a new random token, and
 * ValidateAndConsume removes that token and accepts only if the target still has the same
 * snapshot. Tokens live in a process-wide in-memory map, so they don't survive a restart, and each
 * one can be used at most once.
 */
using System;
using System.Collections.Concurrent;
using SYDATRA.Models;

namespace SYDATRA.Services
{
    public static class LegacyFaxApprovalTokenService
    {
        /// <summary>
        /// Shared by all callers on any thread. Tokens stay here until they are consumed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> ApprovedSnapshots =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        public static string Issue(InstalledDeviceDeletionMetadata metadata)
        {
            if (metadata == null || metadata.DeviceType != InstalledDeviceDeletionType.LegacyFax)
            {
                throw new ArgumentException("레거시 팩스 삭제 메타데이터가 필요합니다.", nameof(metadata));
            }

            // 32 hex digits with no hyphens.
            string token = Guid.NewGuid().ToString("N");
            ApprovedSnapshots[token] = BuildSnapshot(
                metadata.Name,
                metadata.PortName,
                metadata.DriverName,
                metadata.Comment);
            return token;
        }

        public static bool ValidateAndConsume(InstalledPrinterInfo target)
        {
            if (target == null || string.IsNullOrWhiteSpace(target.LegacyApprovalToken))
            {
                return false;
            }

            // The token is removed before comparing, so a snapshot mismatch still uses it up and a
            // second attempt fails.
            if (!ApprovedSnapshots.TryRemove(target.LegacyApprovalToken, out string approvedSnapshot))
            {
                return false;
            }

            string currentSnapshot = BuildSnapshot(
                target.Name,
                target.PortName,
                target.DriverName,
                target.Comment ?? string.Empty);

            return string.Equals(approvedSnapshot, currentSnapshot, StringComparison.Ordinal);
        }

        private static string BuildSnapshot(
            string name,
            string portName,
            string driverName,
            string comment)
        {
            // The 0x1F unit-separator character keeps field boundaries distinct, so name "ab" with
            // port "c" differs from "a" with "bc". Null and empty fields produce the same
            // snapshot.
            return string.Concat(
                name ?? string.Empty, "\u001f",
                portName ?? string.Empty, "\u001f",
                driverName ?? string.Empty, "\u001f",
                comment ?? string.Empty);
        }
    }
}
