using BepInEx.Logging;

namespace CompatShield
{
    public static class CompatShieldPatcher
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("CompatShield");
    }
}
