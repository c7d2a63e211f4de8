// Stand-in for the Windows app-service API (Windows.ApplicationModel.AppService and the WinRT types it
// uses). The UI app at the other end of the connection cannot run here, so the UI end is this process's
// standard input and output: each input line is one request, a JSON object of string keys and values,
// and each message sent to the UI is written as one JSON line.
using System.Text.Json;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Foundation
{
    /// <summary>
    /// An asynchronous operation that gives a result; awaited through its AsTask extension.
    /// </summary>
    public interface IAsyncOperation<TResult>
    {
    }

    /// <summary>
    /// Handler of an event whose sender has a type of its own.
    /// </summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>
    /// An asynchronous operation carried by a task.
    /// </summary>
    internal sealed class TaskOperation<TResult> : IAsyncOperation<TResult>
    {
        public TaskOperation(Task<TResult> task)
        {
            Task = task;
        }

        public Task<TResult> Task { get; }
    }
}

namespace Windows.Foundation.Collections
{
    /// <summary>
    /// The key and value pairs of one app-service message.
    /// </summary>
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.ApplicationModel
{
    /// <summary>
    /// The package of the running process; its identity comes from the environment variable
    /// PACKAGE_FAMILY_NAME, and without it the process runs unpackaged.
    /// </summary>
    public sealed class Package
    {
        public static Package Current => new Package
        {
            Id = new PackageId
            {
                FamilyName = Environment.GetEnvironmentVariable("PACKAGE_FAMILY_NAME")
                    ?? throw new InvalidOperationException("The process has no package identity.")
            }
        };

        public PackageId Id { get; private init; }
    }

    /// <summary>
    /// The identity of a package.
    /// </summary>
    public sealed class PackageId
    {
        public string FamilyName { get; internal init; }
    }
}

namespace Windows.ApplicationModel.AppService
{
    /// <summary>
    /// The result of opening an app-service connection.
    /// </summary>
    public enum AppServiceConnectionStatus
    {
        Success,
        AppServiceUnavailable
    }

    /// <summary>
    /// The answer to a message sent over the connection.
    /// </summary>
    public sealed class AppServiceResponse
    {
    }

    /// <summary>
    /// A request received from the other end of the connection.
    /// </summary>
    public sealed class AppServiceRequest
    {
        public ValueSet Message { get; internal init; }
    }

    /// <summary>
    /// Arguments of the RequestReceived event.
    /// </summary>
    public sealed class AppServiceRequestReceivedEventArgs
    {
        public AppServiceRequest Request { get; internal init; }
    }

    /// <summary>
    /// The connection to the UI over standard input and output.
    /// </summary>
    public sealed class AppServiceConnection
    {
        public string AppServiceName { get; set; }

        public string PackageFamilyName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        /// <summary>
        /// Opens the connection when both the service and the package are named, and then reads the
        /// requests on a foreground thread, so the process lives until the input ends.
        /// </summary>
        public IAsyncOperation<AppServiceConnectionStatus> OpenAsync()
        {
            if (string.IsNullOrEmpty(AppServiceName) || string.IsNullOrEmpty(PackageFamilyName))
            {
                return Completed(AppServiceConnectionStatus.AppServiceUnavailable);
            }

            new Thread(ReadRequests).Start();
            return Completed(AppServiceConnectionStatus.Success);
        }

        /// <summary>
        /// Writes the message to the UI as one JSON line.
        /// </summary>
        public IAsyncOperation<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            Console.Out.WriteLine(JsonSerializer.Serialize(message));
            return Completed(new AppServiceResponse());
        }

        private void ReadRequests()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                Dictionary<string, string> values = null;
                try
                {
                    values = JsonSerializer.Deserialize<Dictionary<string, string>>(line);
                }
                catch (JsonException)
                {
                }

                if (values == null)
                {
                    Console.Error.WriteLine($"Skipped a request that is not a JSON object of strings: {line}");
                    continue;
                }

                var message = new ValueSet();
                foreach (var value in values)
                {
                    message.Add(value.Key, value.Value);
                }

                RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs { Request = new AppServiceRequest { Message = message } });
            }
        }

        private static IAsyncOperation<TResult> Completed<TResult>(TResult result)
        {
            return new TaskOperation<TResult>(Task.FromResult(result));
        }
    }
}

namespace System
{
    /// <summary>
    /// Awaits WinRT asynchronous operations as tasks.
    /// </summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((TaskOperation<TResult>)source).Task;
        }
    }
}
