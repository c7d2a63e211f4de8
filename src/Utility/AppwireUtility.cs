/*
 * Copies folder trees recursively and keeps a small JSON tracker file in local state, recording
 * whether a UI copy is in progress and when an upgrade last ran. UpdateTracker and ReadTracker
 * share the file name from UiConstants.TrackerFilePath, and ReadTracker creates the file with the
 * flag off before reading, so first use returns false.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace Torritix.SupportAssist.Client.AppWire.Utility
{
    public static class AppwireUtility
    {
        [ExcludeFromCodeCoverage]
        public static void CopyAllFilesAndFolders(string sourceDirectory, string targetDirectory)
        {
            DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);
            DirectoryInfo diTarget = new DirectoryInfo(targetDirectory);

            CopyAll(diSource, diTarget);
        }

        /// <summary>
        /// Overwrites same-named files in target and keeps files that exist only there.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            Directory.CreateDirectory(target.FullName);

            // Copy each file into the new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Loads the existing tracker when present and changes only IsCopyStarted, plus
        /// LastUpgradedOn when asked. With no file, the new record gets the current time even when
        /// updateLastUpgradeTime is false.
        /// </summary>
        internal static void UpdateTracker(string localStatePath, bool value, bool updateLastUpgradeTime)
        {
            var filepath = Path.Combine(localStatePath, UiConstants.TrackerFilePath);
            var tracker = new UIUpgradeTracker { IsCopyStarted = value, LastUpgradedOn = DateTime.Now };

            if (File.Exists(filepath))
            {
                tracker = JsonSerializer.Deserialize<UIUpgradeTracker>(File.ReadAllText(filepath));
            }

            tracker.IsCopyStarted = value;
            if (updateLastUpgradeTime)
            {
                tracker.LastUpgradedOn = DateTime.Now;
            }

            File.WriteAllText(filepath, JsonSerializer.Serialize(tracker));
        }

        internal static bool ReadTracker(string localstate)
        {
            if (!File.Exists(Path.Combine(localstate, UiConstants.TrackerFilePath)))
            {
                UpdateTracker(localstate, false, false);
            }

            var tracker = JsonSerializer.Deserialize<UIUpgradeTracker>(File.ReadAllText(Path.Combine(localstate, UiConstants.TrackerFilePath)));
            return tracker.IsCopyStarted;
        }
    }

}
