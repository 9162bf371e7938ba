namespace FendaVia.Em2s.Runtime
{
    public static class RuntimeModeConst
    {
        /// <summary>
        /// The configuration key that RuntimeModeExtensions.GetRuntimeMode reads the mode from.
        /// </summary>
        public const string ConfigurationKey = "Em2s:Mode";
    }
}
