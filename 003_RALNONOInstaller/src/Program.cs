/*
 * Reads the command line, finds the game folder, applies any preference overrides to the saved
 * preferences, then runs one SetupEngine operation and returns its exit code. With no action flag
 * it prints the folder's status and returns 0 instead. Progress lines are echoed as they arrive,
 * and the final output is printed only when it differs from the last of them.
 */
using System;

namespace RALNONO.Installer
{
    /// <summary>
    /// Setup's start: --game-path DIR (else the Steam install is looked up), one of --install,
    /// --configure, --repair or --uninstall (else the folder's status is printed), --online with
    /// --accept-text-egress, --replace-existing, and --Key=true|false for each UI preference.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string gamePath = null, action = null;
            bool online = false, acceptEgress = false, replaceExisting = false;
            var prefArgs = new System.Collections.Generic.List<string>();
            // Unrecognized arguments are ignored, a later action flag replaces an earlier one, and
            // a --game-path given last, with no folder after it, is skipped.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // The ++i consumes the folder argument so it is not read again as a flag; the
                // folder is made absolute against the current directory.
                if (arg == "--game-path" && i + 1 < args.Length) gamePath = System.IO.Path.GetFullPath(args[++i]);
                else if (arg == "--install" || arg == "--configure" || arg == "--repair" || arg == "--uninstall") action = arg;
                else if (arg == "--online") online = true;
                else if (arg == "--accept-text-egress") acceptEgress = true;
                else if (arg == "--replace-existing") replaceExisting = true;
                else if (arg.StartsWith("--", StringComparison.Ordinal) && arg.IndexOf('=') > 2) prefArgs.Add(arg);
            }

            if (string.IsNullOrEmpty(gamePath)) gamePath = SetupEngine.FindInstalledGamePath();
            if (string.IsNullOrEmpty(gamePath))
            {
                Console.Error.WriteLine("Amazing Cultivation Simulator was not found; pass --game-path.");
                // Exit code 2 means no game folder came from either the flag or the lookup.
                return 2;
            }

            // Preferences given on the command line change the saved ones; none given: none passed.
            UiPreferences prefs = prefArgs.Count > 0 ? SetupEngine.ReadUiPreferences(gamePath) : null;
            // prefs is not null here, because this loop only runs when prefArgs has entries.
            // Example: in --RewriteSprites=false the '=' is at index 16, so the key is the 14
            // characters from index 2, RewriteSprites, and the flag is false.
            foreach (string arg in prefArgs)
            {
                int eq = arg.IndexOf('=');
                string key = arg.Substring(2, eq - 2);
                bool flag;
                // bool.TryParse accepts true or false in any letter case; values it rejects, such
                // as 1 or yes, leave that preference as read. Unknown keys also change nothing.
                if (!bool.TryParse(arg.Substring(eq + 1), out flag)) continue;
                if (key == "RewriteSprites") prefs.RewriteSprites = flag;
                else if (key == "EnhanceUiLayout") prefs.EnhanceUiLayout = flag;
                else if (key == "SuppressExampleModAutoPopup") prefs.SuppressExampleModAutoPopup = flag;
                else if (key == "ShowOriginalChinese") prefs.ShowOriginalChinese = flag;
            }

            string lastProgress = null;
            // Each progress line is printed and remembered, so the check after the operation can
            // tell whether the result's output was already shown.
            Action<string> progress = line => Console.WriteLine(lastProgress = line);
            OperationResult result;
            if (action == "--install") result = SetupEngine.RunInstall(gamePath, online, acceptEgress, replaceExisting, true, progress, prefs);
            else if (action == "--configure") result = SetupEngine.RunConfigure(gamePath, online, acceptEgress, progress, prefs);
            else if (action == "--repair") result = SetupEngine.RunRepair(gamePath, progress, prefs);
            else if (action == "--uninstall") result = SetupEngine.RunUninstall(gamePath, true, progress);
            else
            {
                // Status mode returns 0 even when the folder is not a game folder.
                GameInstallStatus s = SetupEngine.InspectGame(gamePath);
                Console.WriteLine("Game folder: " + s.GamePath + (s.ValidGameDirectory ? "" : " (not a game folder)"));
                Console.WriteLine("Installed: " + (s.ModInstalled ? "v" + s.InstalledVersion + ", endpoint " + s.Endpoint + ", loader " + s.LoaderMode : "no"));
                Console.WriteLine("Live endpoint: " + s.LiveConfigEndpoint + "; whitespace bug: " + s.WhitespaceStripBug + "; corrupted cache entries: " + s.CorruptedCacheEntries);
                Console.WriteLine("UI: RewriteSprites=" + s.Preferences.RewriteSprites + " EnhanceUiLayout=" + s.Preferences.EnhanceUiLayout +
                    " SuppressExampleModAutoPopup=" + s.Preferences.SuppressExampleModAutoPopup + " ShowOriginalChinese=" + s.Preferences.ShowOriginalChinese);
                return 0;
            }

            if (!string.IsNullOrEmpty(result.Output) && result.Output != lastProgress) Console.WriteLine(result.Output);
            return result.ExitCode;
        }
    }
}
