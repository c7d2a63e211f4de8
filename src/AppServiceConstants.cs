using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.AppWire
{
    public static class AppServiceConstants
    {
        public const string SupportAssistUIName = "SupportAssistUI";

        public const string SupportAssistClientUIName = "supportassistclientui";

        /// <summary>
        /// The package family name must match the installed UI package exactly, or opening the
        /// app-service connection fails.
        /// </summary>
        public const string AppxPackageFamilyName = "TorritixInc.TorritixSupportAssistforPCAPPs_htrsf667h5kn2";
        public const string CommunicationAppServiceName = "CommunicationService";
        /// <summary>
        /// The loopback address keeps traffic on the local machine.
        /// </summary>
        public const string HostName = "127.0.0.1";

        /// <summary>
        /// Key name for Cancel Intimation
        /// </summary>
        public const string CancelIntimation = "CancelIntimation";

        /// <summary>
        /// key name for intimation
        /// </summary>
        public const string Intimation = "Intimation";

        /// <summary>
        /// The json response filter that matches the apps notification
        /// </summary>
        public const string CommonBackgroundShowNotificn = "CommonBackground.ShowNotificn";

        ///<summary>
        ///Download Location in local
        ///</summary>
        public const string LocalDownloadPath = @"SupportAssistAgent\AutoUpdate\";

        /// <summary>
        /// Setup installer path
        /// </summary>
        public const string InstallerName = "SupportAssistInstaller.exe";

        /// <summary>
        /// The client UI Launch arguments
        /// </summary>
        public static LaunchArgs LaunchArguments { get; set; }

        public static string LaunchValues { get; set; }

        /// <summary>
        /// The Torritix support assist registry key
        /// </summary>
        public const string RegistrySAAKey = @"SOFTWARE\Torritix\SupportAssistAgent";

        /// <summary>
        /// Name of the client UI app folder
        /// </summary>
        public const string AppFolderName = "App";
    }
}
