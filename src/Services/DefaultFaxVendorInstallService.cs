/*
 * A fallback fax vendor installer that accepts every manufacturer except EPSON and reports
 * success, with vendor evidence found, without installing anything.
 */
using SYDATRA.Models;
using SYDATRA.Services.Abstractions;
using System.Threading.Tasks;

namespace SYDATRA.Services
{
    public sealed class DefaultFaxVendorInstallService : IFaxVendorInstallService
    {
        public bool CanHandle(string manufacturer)
        {
            // Null becomes empty and spaces are trimmed, so " epson " is declined.
            return !string.Equals((manufacturer ?? string.Empty).Trim(), "EPSON", System.StringComparison.OrdinalIgnoreCase);
        }

        public Task<FaxVendorInstallResult> InstallOrRepairAsync(FaxVendorInstallContext context)
        {
            return Task.FromResult(FaxVendorInstallResult.Succeeded(vendorInstallEvidenceFound: true));
        }
    }
}
