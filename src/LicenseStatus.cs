/*
 * Outcomes of license checking, including the case where no check ran.
 */
namespace FendaVia.Em2s.Runtime;

public enum LicenseStatus
{
    NoLicenseCheck,
    Valid,
    Invalid,
    IncorrectApplicationName,
    Expired
}
