/*
 * Builds and checks a device "auth" record made of SHA-256 fingerprints of a device ID, its
 * printers and its scanners. CreateAuthInfo normalizes each input, hashes the printer and scanner
 * lists separately, then hashes the three results together into a combined code. ValidateAuth
 * rebuilds the same record from the current state and compares the stored fingerprint fields one
 * by one, reporting the first that differs. Login user ID, domain and creation time are stored but
 * never compared, so they don't affect matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SYDATRA.Models;

namespace SYDATRA.Services
{
    public sealed class JsonMatchCodeService
    {
        /// <summary>
        /// Used whenever a caller passes no domain, or only whitespace.
        /// </summary>
        public const string DefaultDirectInstallDomain = "directinstall.example";

        public AutoInstallAuthInfo CreateAuthInfo(InstalledBackupCollectionResult collectionResult)
        {
            // An empty login user ID normalizes to empty, so records from this overload carry no
            // user.
            return CreateAuthInfo(collectionResult, string.Empty, DefaultDirectInstallDomain);
        }

        public AutoInstallAuthInfo CreateAuthInfo(
            InstalledBackupCollectionResult collectionResult,
            string loginUserId,
            string directInstallDomain)
        {
            // A null result or snapshot gives a null device ID and null lists, which still yield a
            // valid record built from empty inputs rather than an error. Printers come from the
            // result itself, but scanners come from its snapshot.
            return CreateAuthInfo(
                collectionResult?.Snapshot?.DeviceId,
                collectionResult?.Printers,
                collectionResult?.Snapshot?.Scanners,
                loginUserId,
                directInstallDomain);
        }

        public AutoInstallAuthInfo CreateAuthInfo(
            string deviceId,
            IEnumerable<SimplePrinterConfig> printers,
            IEnumerable<PrinterBackupSnapshotScanner> scanners)
        {
            // ValidateAuth uses this overload; login and domain don't feed any fingerprint, so the
            // defaults don't change the comparison.
            return CreateAuthInfo(deviceId, printers, scanners, string.Empty, DefaultDirectInstallDomain);
        }

        public AutoInstallAuthInfo CreateAuthInfo(
            string deviceId,
            IEnumerable<SimplePrinterConfig> printers,
            IEnumerable<PrinterBackupSnapshotScanner> scanners,
            string loginUserId,
            string directInstallDomain)
        {
            string normalizedDeviceId = NormalizeText(deviceId);
            string printerFingerprint = ComputePrinterFingerprint(printers);
            string scannerFingerprint = ComputeScannerFingerprint(scanners);
            // The "|" separator keeps the parts distinct. Example: device " pc-01 " becomes
            // "PC-01", and the hash input is "PC-01|<printer hash>|<scanner hash>".
            string combinedFingerprint = ComputeSha256($"{normalizedDeviceId}|{printerFingerprint}|{scannerFingerprint}");
            string normalizedLoginUserId = NormalizeLoginUserId(loginUserId);

            // CreatedAtUtc differs on every call, so two records for the same state are never
            // equal as whole objects; compare fingerprint fields instead.
            return new AutoInstallAuthInfo
            {
                CreatedAtUtc = DateTime.UtcNow,
                DirectInstallDomain = string.IsNullOrWhiteSpace(directInstallDomain) ? DefaultDirectInstallDomain : directInstallDomain.Trim(),
                LoginUserId = normalizedLoginUserId,
                DeviceId = normalizedDeviceId,
                PrinterFingerprint = printerFingerprint,
                ScannerFingerprint = scannerFingerprint,
                CombinedFingerprint = combinedFingerprint
            };
        }

        /// <summary>
        /// Accepts exactly eight decimal digits after trimming: "12345678" and " 12345678 " pass,
        /// "1234567" and "A2345678" fail. In .NET, \d also matches non-ASCII Unicode digits.
        /// </summary>
        public static bool IsValidLoginUserId(string loginUserId)
        {
            return Regex.IsMatch(loginUserId?.Trim() ?? string.Empty, @"^\d{8}$");
        }

        private static string NormalizeLoginUserId(string loginUserId)
        {
            string normalized = loginUserId?.Trim() ?? string.Empty;
            // An invalid ID becomes empty rather than throwing, so a bad value is silently dropped
            // from the record.
            if (!IsValidLoginUserId(normalized))
            {
                return string.Empty;
            }

            return normalized;
        }

        public AutoInstallAuthValidationResult ValidateAuth(
            AutoInstallAuthInfo authInfo,
            InstalledBackupCollectionResult currentState)
        {
            return ValidateAuth(
                authInfo,
                currentState?.Snapshot?.DeviceId,
                currentState?.Printers,
                currentState?.Snapshot?.Scanners);
        }

        public AutoInstallAuthValidationResult ValidateAuth(
            AutoInstallAuthInfo authInfo,
            string currentDeviceId,
            IEnumerable<SimplePrinterConfig> currentPrinters,
            IEnumerable<PrinterBackupSnapshotScanner> currentScanners)
        {
            if (authInfo == null)
            {
                // HasAuthMetadata false marks "no record at all", as opposed to a record that
                // exists but doesn't match.
                return new AutoInstallAuthValidationResult
                {
                    HasAuthMetadata = false,
                    IsMatch = false,
                    MismatchReason = "auth 정보가 없습니다."
                };
            }

            // Any blank fingerprint field counts as a present but malformed record.
            if (string.IsNullOrWhiteSpace(authInfo.DeviceId) ||
                string.IsNullOrWhiteSpace(authInfo.PrinterFingerprint) ||
                string.IsNullOrWhiteSpace(authInfo.ScannerFingerprint) ||
                string.IsNullOrWhiteSpace(authInfo.CombinedFingerprint))
            {
                return new AutoInstallAuthValidationResult
                {
                    HasAuthMetadata = true,
                    IsMatch = false,
                    MismatchReason = "auth 정보가 올바르지 않습니다."
                };
            }

            AutoInstallAuthInfo currentAuthInfo = CreateAuthInfo(
                currentDeviceId,
                currentPrinters,
                currentScanners);

            // All checks are ordinal and case-sensitive, and their order decides which reason is
            // reported when several parts differ.
            if (!string.Equals(authInfo.DeviceId, currentAuthInfo.DeviceId, StringComparison.Ordinal))
            {
                return new AutoInstallAuthValidationResult
                {
                    HasAuthMetadata = true,
                    IsMatch = false,
                    MismatchReason = "장치 식별값이 일치하지 않습니다."
                };
            }

            if (!string.Equals(authInfo.PrinterFingerprint, currentAuthInfo.PrinterFingerprint, StringComparison.Ordinal))
            {
                return new AutoInstallAuthValidationResult
                {
                    HasAuthMetadata = true,
                    IsMatch = false,
                    MismatchReason = "프린터 구성 지문이 일치하지 않습니다."
                };
            }

            if (!string.Equals(authInfo.ScannerFingerprint, currentAuthInfo.ScannerFingerprint, StringComparison.Ordinal))
            {
                return new AutoInstallAuthValidationResult
                {
                    HasAuthMetadata = true,
                    IsMatch = false,
                    MismatchReason = "스캐너 구성 지문이 일치하지 않습니다."
                };
            }

            // Reached only when the three parts already agree, so this catches a stored combined
            // code that doesn't equal the hash of its own parts.
            if (!string.Equals(authInfo.CombinedFingerprint, currentAuthInfo.CombinedFingerprint, StringComparison.Ordinal))
            {
                return new AutoInstallAuthValidationResult
                {
                    HasAuthMetadata = true,
                    IsMatch = false,
                    MismatchReason = "통합 매칭코드가 일치하지 않습니다."
                };
            }

            return new AutoInstallAuthValidationResult
            {
                HasAuthMetadata = true,
                IsMatch = true,
                MismatchReason = null
            };
        }

        private static string ComputePrinterFingerprint(IEnumerable<SimplePrinterConfig> printers)
        {
            // A null list counts as empty and null entries are skipped; an empty list still hashes
            // to a fixed value, the hash of an empty string.
            List<string> normalizedPrinters = (printers ?? Enumerable.Empty<SimplePrinterConfig>())
                .Where(printer => printer != null)
                .Select(printer =>
                {
                    // The common port name wins over the legacy one; both are upper-cased before
                    // being passed to the port helper.
                    string portName = NormalizeText(printer.Common?.PortName ?? printer.LegacyPortName);
                    // The explicit IP is preferred; otherwise an address is taken from the port
                    // name.
                    string ip = NormalizeText(!string.IsNullOrWhiteSpace(printer.Ip)
                        ? printer.Ip
                        : SydatraManagedPortHelper.ExtractIpAddress(portName));
                    string manufacturer = NormalizeText(printer.Manufacturer);
                    string model = NormalizeText(printer.Model);
                    string name = NormalizeText(printer.Name);
                    string managedFlag = SydatraManagedPortHelper.IsManagedPrinterPort(portName) ? "Y" : "N";

                    return $"{ip}|{manufacturer}|{model}|{name}|{managedFlag}";
                })
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToList();

            return ComputeSha256(string.Join("\n", normalizedPrinters));
        }

        private static string ComputeScannerFingerprint(IEnumerable<PrinterBackupSnapshotScanner> scanners)
        {
            List<string> normalizedScanners = (scanners ?? Enumerable.Empty<PrinterBackupSnapshotScanner>())
                .Where(scanner => scanner != null)
                .Select(scanner =>
                {
                    string name = NormalizeText(scanner.Name);
                    string deviceInstanceId = NormalizeText(scanner.DeviceInstanceId);
                    string portHint = NormalizeText(scanner.PortHint);
                    // Scanner lines are sorted and joined the same way as printer lines.
                    return $"{name}|{deviceInstanceId}|{portHint}";
                })
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToList();

            return ComputeSha256(string.Join("\n", normalizedScanners));
        }

        private static string NormalizeText(string value)
        {
            // Case and surrounding spaces never change a fingerprint: " office " becomes "OFFICE",
            // and null becomes "".
            return (value ?? string.Empty).Trim().ToUpperInvariant();
        }

        private static string ComputeSha256(string input)
        {
            // The hash text format is whatever PayloadIntegrityService produces; the ordinal
            // comparisons in ValidateAuth depend on it staying the same.
            return PayloadIntegrityService.ComputeSha256(input);
        }

    }

    public sealed class AutoInstallAuthValidationResult
    {
        /// <summary>
        /// False only when no auth record was supplied.
        /// </summary>
        public bool HasAuthMetadata { get; set; }

        public bool IsMatch { get; set; }

        public string MismatchReason { get; set; }
    }
}
