/*
 * Supplies the available module descriptors as an enumerable through GetModules.
 */
using System.Collections.Generic;
using FendaVia.Em2s.Runtime.Modularity;
namespace FendaVia.Em2s.Runtime;

public interface IModuleService
{
    IEnumerable<ModuleDescriptor> GetModules();
}
