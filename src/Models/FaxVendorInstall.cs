namespace SYDATRA.Models
{
    /// <summary>
    /// What a fax vendor installer is asked to install or repair.
    /// </summary>
    public class FaxVendorInstallContext
    {
    }

    /// <summary>
    /// Outcome of a fax vendor install or repair.
    /// </summary>
    public class FaxVendorInstallResult
    {
        public bool IsSuccess { get; private set; }

        /// <summary>The vendor's own install was found on the PC afterwards.</summary>
        public bool VendorInstallEvidenceFound { get; private set; }

        public static FaxVendorInstallResult Succeeded(bool vendorInstallEvidenceFound)
        {
            return new FaxVendorInstallResult
            {
                IsSuccess = true,
                VendorInstallEvidenceFound = vendorInstallEvidenceFound
            };
        }
    }
}
