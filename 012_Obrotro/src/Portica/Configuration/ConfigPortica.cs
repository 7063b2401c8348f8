namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// Names of the service's own settings in the configuration (Portica.xsd).
    /// </summary>
    internal static class ConfigPortica
    {
        public const string ThreadShutdownTimeout = "/Portica/ThreadShutdownTimeout";
    }
}
