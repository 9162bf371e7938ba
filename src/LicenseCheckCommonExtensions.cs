using FendaVia.Em2s.Licensing;

namespace FendaVia.Em2s.Runtime
{
    /// <summary>
    /// Reports whether the license status lets the host proceed.
    /// </summary>
    public static class LicenseCheckCommonExtensions
    {
        public static bool IsLicenseValidOrLicenseCheckDisabled(this ILicenseInfoProvider licenseInfoProvider)
        {
            // NoLicenseCheck counts as allowed just like Valid. Every other status returns false.
            return licenseInfoProvider.Status == LicenseStatus.NoLicenseCheck
                || licenseInfoProvider.Status == LicenseStatus.Valid;
        }
    }
}
