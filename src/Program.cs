using System.Runtime.Versioning;
using Torritix.SupportAssist.Client.Logger;

namespace Torritix.SupportAssist.Client.AppWire
{
    [SupportedOSPlatform("windows")]
    public static class Program
    {
        #region Public methods/functions

        /// <summary>
        /// This function is entry point function for the Support Assist Application
        /// </summary>
        /// <param name="args">Command line arguments used when starting the application.</param>
        public static void Main(string[] args)
        {
            AppServiceConnectionProxy appServiceConnectionProxy = new AppServiceConnectionProxy();

            // The connection target is set only when the third argument names the UI package;
            // otherwise the proxy keeps its defaults.
            if (args != null && args.Length > 2 && args[2].Contains(AppServiceConstants.SupportAssistUIName))
            {
                appServiceConnectionProxy.AppServiceName = AppServiceConstants.CommunicationAppServiceName;
                // This needs package identity; it throws when the process runs unpackaged.
                appServiceConnectionProxy.PackageFamilyName = Windows.ApplicationModel.Package.Current.Id.FamilyName; //Set to family name of UWP package
            }

            var appWireService = new AppWireService();
            // The trap is hooked before Run so failures during startup are also caught.
            AppDomain.CurrentDomain.UnhandledException += appWireService.UnhandledExceptionTrapper;
            appWireService.Run(args, appServiceConnectionProxy);
        }

        #endregion
    }
}
