/*
 * Holds the upgrade file names, catalog folder and download server root, plus the tracker record
 * saved as JSON in local state. FtpServerPath takes the FTP_SERVER_PATH environment variable when
 * set, else a fixed default, and is read once on first use.
 */
using System;
using System.Text.Json;

namespace Torritix.SupportAssist.Client.AppWire
{
    internal static class UiConstants
    {
        public static string FtpServerPath { get; } = Environment.GetEnvironmentVariable("FTP_SERVER_PATH") ?? "https://downloads.example/";

        /// <summary>
        /// Joins the catalog folder and cab name; both are consts, so their declaration order below
        /// does not matter.
        /// </summary>
        public static string CatalogRelativePath { get; } = Path.Combine(RelativeCatalogPathToServer, CatalogCabFileName);

        public const string TrackerFilePath = "UIUpgradeTracker.json";

        public const string VersionInfoFileName = "version.json";

        public const string CatalogFileName = "UIAutoUpgrade.json";

        public const string CatalogCabFileName = "SupportAssistAgentCatalog.cab";

        private const string RelativeCatalogPathToServer = "serviceability/catalog/";

        public const string SiriusShellFolderName = "sa-sirius-shell";

        public const string cdn = "cdn";

        public const string asset = "assets";
    }

    internal class UIUpgradeTracker
    {
        public bool IsCopyStarted { get; set; } = false;

        public DateTime LastUpgradedOn { get; set; }
    }
}
