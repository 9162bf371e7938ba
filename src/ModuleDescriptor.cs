/*
 * Describes a runtime module: its name, instance, concrete type and the product version of the
 * assembly that defines that type, plus license and display flags. The name must be non-empty and
 * the instance non-null. The Type property is excluded from Newtonsoft JSON output, while TypeName
 * exposes its assembly-qualified name instead.
 */
using Newtonsoft.Json;
using FendaVia.Em2s.Core.Common.Extensions;
using FendaVia.Em2s.Runtime;
using System;

namespace FendaVia.Em2s.Runtime
{
    public class ModuleDescriptor
    {
        private readonly LocalizableString? moduleDisplayNameInVersion;

        public ModuleDescriptor(string name, RuntimeModuleBase instance, bool ignoreLicenseCheck = false, bool showVersion = false, LocalizableString? moduleDisplayNameInVersion = null)
        {
            ValidationHelper.IsNotEmpty(name, "name");
            ValidationHelper.IsNotNull(instance, "instance");
            Name = name;
            Instance = instance;
            Type = instance.GetType();
            IgnoreLicenseCheck = ignoreLicenseCheck;
            // The version comes from the module's assembly, so modules in the same assembly report
            // the same version.
            Version = Type.Assembly.GetProductVersionWithoutCommitId();
            this.moduleDisplayNameInVersion = moduleDisplayNameInVersion;
            ShowVersion = showVersion;
        }

        /// <summary>
        /// Gets the application instance.
        /// </summary>
        /// <value>The instance.</value>
        public RuntimeModuleBase Instance { get; }
        /// <summary>
        /// Gets the Application name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; }

        /// <summary>
        /// Gets the application type.
        /// </summary>
        /// <value>The type.</value>
        [JsonIgnore]
        public Type Type { get; }
        public bool IgnoreLicenseCheck { get; }

        /// <summary>
        /// Falls back to a localizable string built from Name when no display name was passed to
        /// the constructor.
        /// </summary>
        public LocalizableString ModuleDisplayNameInVersion => this.moduleDisplayNameInVersion ?? LocalizableString.FromString(Name);

        public bool ShowVersion { get; }

        public string Version { get; }

        /// <summary>
        /// Type is always set from GetType in the constructor; the nullable result reflects that
        /// AssemblyQualifiedName itself may be null.
        /// </summary>
        public string? TypeName => Type?.AssemblyQualifiedName;

        public override string ToString() => Name;
    }
}
