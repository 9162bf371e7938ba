/*
 * Exposes the running application's numeric id and its name.
 */
namespace FendaVia.Em2s.Runtime;

public interface IRuntimeApplicationInformation
{
    int ApplicationId { get; }
    string ApplicationName { get; }
}
