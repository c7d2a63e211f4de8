/*
 * Wraps a Windows AppServiceConnection: Open builds and opens the connection from the two name
 * properties, incoming requests are re-raised as RequestReceived carrying only their ValueSet, and
 * SendMessage sends over the connection Open created.
 */
using System;
using System.Runtime.Versioning;
using Windows.Foundation.Collections;
using Windows.Foundation;
using Windows.ApplicationModel.AppService;

namespace Torritix.SupportAssist.Client.AppWire
{
    /// <summary>
    /// Proxy class to call AppService methods and events
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class AppServiceConnectionProxy : IAppServiceConnectionProxy
    {
        AppServiceConnection connection;
        private readonly Client.Logger.ILogger Logger = Client.Logger.LogManager.GetLogger(typeof(AppServiceConnectionProxy), null);

        public string? AppServiceName { get; set; }

        public string? PackageFamilyName { get; set; }

        public event EventHandler<ValueSet>? RequestReceived;

        public IAsyncOperation<AppServiceConnectionStatus> Open()
        {
            Logger.Info("Initiating App Service Connection With UI");
            // Each call replaces the previous connection, so AppServiceName and PackageFamilyName
            // must be set before calling; they are read only here.
            connection = new AppServiceConnection
            {
                AppServiceName = AppServiceName,
                PackageFamilyName = PackageFamilyName
            };
            connection.RequestReceived += Connection_RequestReceived;
            return connection.OpenAsync();
        }

        void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            RequestReceived?.Invoke(this, args.Request.Message);
        }

        public IAsyncOperation<AppServiceResponse> SendMessage(ValueSet message)
        {
           // Relies on the connection assigned in Open, so Open must be called first.
           return connection.SendMessageAsync(message);
        }
    }
}
