using BepInEx.Logging;

namespace PeldeBex.Core
{
    /// <summary>
    /// Writes through the plug-in's BepInEx logger; silent until Init.
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource _source;

        public static void Init(ManualLogSource source)
        {
            _source = source;
        }

        public static void Debug(string message) { _source?.LogDebug(message); }
        public static void Warning(string message) { _source?.LogWarning(message); }
        public static void Error(string message) { _source?.LogError(message); }
    }
}
