namespace FendaVia.Em2s.Runtime
{
    public static class RuntimeModeConst
    {
        /// <summary>
        /// Must match the literal read in RuntimeModeExtensions.GetRuntimeMode.
        /// </summary>
        public const string ConfigurationKey = "Em2s:Mode";
    }
}
