/*
 * Applies a configuration version, either the latest closed one or a chosen id, with optional
 * progress and user, returning validation results.
 */
using System.Threading.Tasks;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s.Runtime.Services;

public interface IRuntimeVersionManager
{
    Task<ConfigurationVersionValidationResults> ApplyLatestClosedVersionAsync(IProgress progress = null, ConfigurationUser user = null);
    Task<ConfigurationVersionValidationResults> ApplyAsync(int? versionId = null, IProgress progress = null, ConfigurationUser user = null);
}
