using System;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Torritix.SupportAssist.Client.AppWire
{
    /// <summary>
    /// Provides interface to handle communication via UWP AppService
    /// </summary>
    public interface IAppServiceConnectionProxy
    {
        /// <summary>
        /// AppService name to be connected using connection proxy
        /// </summary>
        string AppServiceName { get; set; }


        /// <summary>
        /// Packagu family name for the packaged to be connected using connection proxy
        /// </summary>
        string PackageFamilyName { get; set; }


        /// <summary>
        /// Event to be subscribed to recive request from APPService terminal.
        /// </summary>
        event EventHandler<ValueSet> RequestReceived;


        /// <summary>
        /// Open the AppService connection
        /// </summary>
        /// <returns>status if connection either Success or Failure</returns>
        IAsyncOperation<AppServiceConnectionStatus> Open();


        /// <summary>
        /// Send message to connected AppService terminal
        /// </summary>
        /// <param name="message">Key value pair to send to service</param>
        /// <returns>Response if being received</returns>
        IAsyncOperation<AppServiceResponse> SendMessage(ValueSet message);
    }

    /// <summary>
    /// Unique Keys to be used for communication.
    /// </summary>
    public enum UIRequestKey
    {
        /// <summary>
        /// The enum order sets each member's numeric value, so inserting or reordering members
        /// changes the values of those that follow.
        /// </summary>
        GetLaunchArguments,
        SetUpWebSocket,
        InvokeWebSocket,
        InvokeWebSocketUI,
        ValidateUrl,
        OpenMigrationPDF,
        OpenStaticURL,
        SaveSurveyDetails,
        ServiceStatus,
        LoadUI,
        GetLoadedLaunchArguments
    }
}
