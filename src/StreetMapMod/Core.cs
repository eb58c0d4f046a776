using MelonLoader;

namespace StreetMapMod;

// Shared bits. No game code lives here.
internal static class Core
{
    /// <summary>
    /// Set once in OnInitializeMelon, and null before then.
    /// </summary>
    public static MelonLogger.Instance Log;

    public static void Init(MelonLogger.Instance log) => Log = log;
}
