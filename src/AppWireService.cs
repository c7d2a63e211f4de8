using System.Text.Json;
using Torritix.SupportAssist.Client.AppWire.AutoUpgrade;
using Torritix.SupportAssist.Client.AppWire.Utility;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace Torritix.SupportAssist.Client.AppWire
{
    /// <summary>
    /// Answers the UI's requests over the app-service connection, bridges the UI to the WebSocket
    /// server and upgrades the UI's MFEs before the UI loads them.
    /// </summary>
    public class AppWireService
    {
        private static IAppServiceConnectionProxy connectionProxy;

        private readonly ILogger Logger = LogManager.GetLogger(typeof(AppWireService));

        private readonly WebSocketServerClient webSocketServerClient = new WebSocketServerClient();

        private string[] arguments;

        /// <summary>
        /// Reads the launch values and opens the connection to the UI.
        /// </summary>
        /// <param name="args">The launch values as JSON, the installed version and the UI name.</param>
        /// <param name="proxy">The connection to the UI.</param>
        public void Run(string[] args, IAppServiceConnectionProxy proxy)
        {
            arguments = args;
            AppServiceConstants.LaunchValues = args[0];
            AppServiceConstants.LaunchArguments = JsonSerializer.Deserialize<LaunchArgs>(args[0]);
            connectionProxy = proxy;
            proxy.RequestReceived += Proxy_RequestReceived;
            var status = proxy.Open().AsTask().GetAwaiter().GetResult();
            if (status != AppServiceConnectionStatus.Success)
            {
                Logger.Error($"App service connection with UI failed : {status}");
            }
        }

        /// <summary>
        /// Sends one key and value to the UI.
        /// </summary>
        /// <param name="key">Key of the message</param>
        /// <param name="value">Value of the message</param>
        public static Task SendMessageToUIAsync(string key, string value)
        {
            return connectionProxy.SendMessage(new ValueSet { { key, value } }).AsTask();
        }

        /// <summary>
        /// Logs an exception that nothing else caught.
        /// </summary>
        public void UnhandledExceptionTrapper(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Error($"Unhandled exception : {e.ExceptionObject}");
        }

        private void Proxy_RequestReceived(object sender, ValueSet message)
        {
            foreach (var request in message)
            {
                var value = request.Value as string;
                switch (request.Key)
                {
                    case nameof(UIRequestKey.GetLaunchArguments):
                        SendMessageToUIAsync(request.Key, AppServiceConstants.LaunchValues);
                        break;
                    case nameof(UIRequestKey.SetUpWebSocket):
                        SendMessageToUIAsync(request.Key, webSocketServerClient.ConnectionSetup(value).ToString());
                        break;
                    case nameof(UIRequestKey.InvokeWebSocket):
                        webSocketServerClient.SendMessageToWebSocketServer(value);
                        break;
                    case nameof(UIRequestKey.LoadUI):
                        SendMessageToUIAsync(request.Key, LoadUI(value).ToString());
                        break;
                    default:
                        Logger.Info($"Request {request.Key} is not handled");
                        break;
                }
            }
        }

        /// <summary>
        /// Upgrades the MFEs in the UI's LocalState folder from the catalog.
        /// </summary>
        /// <returns>True when the App folder can be loaded, false when a revert is required.</returns>
        private bool LoadUI(string localState)
        {
            // The tracker stays set when a copy stops part way.
            AppwireUtility.UpdateTracker(localState, true, false);
            var result = UIAutoUpgrade.CheckUIAppFolderUpgradeAvailable(localState, arguments[1]);
            if (!UIAutoUpgrade.IsRevertRequired)
            {
                AppwireUtility.UpdateTracker(localState, false, result);
            }

            return !AppwireUtility.ReadTracker(localState);
        }
    }
}
