namespace RALNONO.Installer
{
    /// <summary>What InspectGame finds in one folder. Strings are empty until something is found.</summary>
    internal sealed class GameInstallStatus
    {
        internal string GamePath = string.Empty;
        internal bool ValidGameDirectory;
        internal bool ModInstalled;
        internal string InstalledVersion = string.Empty;
        internal string Endpoint = string.Empty;
        internal string LoaderMode = string.Empty;
        internal string LiveConfigEndpoint = string.Empty;
        internal bool WhitespaceStripBug;
        internal int CorruptedCacheEntries;
        internal UiPreferences Preferences = new UiPreferences();
    }

    /// <summary>The plug-in's UI settings that setup manages; defaults match the plug-in's.</summary>
    internal sealed class UiPreferences
    {
        internal bool RewriteSprites = true;
        internal bool EnhanceUiLayout = true;
        internal bool SuppressExampleModAutoPopup = true;
        internal bool ShowOriginalChinese;
    }

    internal sealed class OperationResult
    {
        internal int ExitCode;
        internal string Output = string.Empty;
        internal bool Succeeded { get { return ExitCode == 0; } }
    }
}
