// Stand-in for the platform's FendaVia.Em2s.Common assembly: the root container as the versioned
// service factory sees it.
namespace FendaVia.Em2s.Common;

public interface IRootServiceProvider : Core.Common.IServiceProvider
{
}
