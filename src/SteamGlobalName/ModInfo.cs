namespace SteamGlobalName
{
    /// <summary>
    /// Centralized mod identity values shared by BepInEx metadata and logging.
    /// Keeping version numbers here avoids the main plugin class and startup
    /// messages drifting out of sync.
    /// </summary>
    internal static class ModInfo
    {
        // BepInEx plugins used together should not share a GUID. This one also
        // names the Harmony instance because both identify this mod.
        public const string GUID = "com.SteamGlobalName.melvinex";

        // Kept separate from GUID so the UI can show a clean display name.
        public const string NAME = "SteamGlobalName";

        // Matches the BepInPlugin version attribute in Plugin.cs.
        public const string VERSION = "1.0.1";
    }
}
