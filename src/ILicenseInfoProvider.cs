/*
 * Exposes the current License together with its evaluated LicenseStatus.
 */
using FendaVia.Em2s.Licensing;

namespace FendaVia.Em2s.Runtime;

public interface ILicenseInfoProvider
{
    License License { get; }
    LicenseStatus Status { get; }
}
