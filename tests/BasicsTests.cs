/*
 * Checks three small rules: how the runtime mode is parsed from configuration, which license
 * statuses let the runtime run, and how a module descriptor exposes its version, its display name
 * and its serialized type name.
 */
using FendaVia.Em2s.Licensing;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FendaVia.Em2s.Runtime.Tests;

public class BasicsTests
{
    [Fact]
    public void RuntimeModeIsReadFromConfigurationAndFallsBackToNominal()
    {
        // Builds a one-key in-memory configuration on each call; a null value gives the key no
        // value, so the second assertion covers a missing setting and the third a value that names
        // no mode, both ending at Nominal.
        static RuntimeMode ModeOf(string? value) =>
            new ConfigurationBuilder().AddInMemoryCollection([new(RuntimeModeConst.ConfigurationKey, value)]).Build().GetRuntimeMode();

        Assert.Equal(RuntimeMode.Minimal, ModeOf("Minimal"));
        Assert.Equal(RuntimeMode.Nominal, ModeOf(null));
        Assert.Equal(RuntimeMode.Nominal, ModeOf("Unreadable"));
    }

    [Fact]
    public void OnlyValidOrNoLicenseCheckIsAllowed()
    {
        Assert.True(new LicenseInfo(LicenseStatus.Valid).IsLicenseValidOrLicenseCheckDisabled());
        Assert.True(new LicenseInfo(LicenseStatus.NoLicenseCheck).IsLicenseValidOrLicenseCheckDisabled());
        Assert.False(new LicenseInfo(LicenseStatus.Expired).IsLicenseValidOrLicenseCheckDisabled());
    }

    [Fact]
    public void ModuleDescriptorDescribesItsModule()
    {
        var descriptor = new ModuleDescriptor("sample", new TestModule());
        // Serialized with Json.NET and parsed back, so the assertions read the JSON as written:
        // there is no Type property, but a TypeName holding the assembly-qualified name of the
        // module class.
        var json = JObject.Parse(JsonConvert.SerializeObject(descriptor));

        Assert.Equal("1.0.0", descriptor.Version);
        Assert.Equal("sample", descriptor.ModuleDisplayNameInVersion.Value);
        Assert.Null(json.Property("Type"));
        Assert.Equal(typeof(TestModule).AssemblyQualifiedName, (string?)json["TypeName"]);
        // An empty module name is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => new ModuleDescriptor("", new TestModule()));
    }

    /// <summary>
    /// Supplies only the status under test; the stub License class has no members.
    /// </summary>
    private sealed record LicenseInfo(LicenseStatus Status) : ILicenseInfoProvider
    {
        public License License { get; } = new();
    }
}
