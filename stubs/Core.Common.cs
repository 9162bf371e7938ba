// Stand-in for the platform's FendaVia.Em2s.Core.Common assembly: its service provider contract and
// the assembly version extension.
using System.Reflection;

namespace FendaVia.Em2s.Core.Common
{
    /// <summary>
    /// The platform's service provider: a System.IServiceProvider that also resolves through
    /// TryGetService, which gives null when the service is not registered.
    /// </summary>
    public interface IServiceProvider : System.IServiceProvider
    {
        T? TryGetService<T>() where T : class;
    }
}

namespace FendaVia.Em2s.Core.Common.Extensions
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// The informational version, cut before the '+' that starts the commit id.
        /// </summary>
        public static string? GetProductVersionWithoutCommitId(this Assembly assembly) =>
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0];
    }
}
