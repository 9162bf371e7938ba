namespace FendaVia.Em2s.Runtime.Tests;

/// <summary>
/// The module the runtime tests load by name, as a user's module would be.
/// </summary>
public sealed class TestModule : RuntimeModuleBase
{
}
