// Stand-in for the product's domain model library: the launch values that the UI hands to AppWire.
namespace Torritix.SupportAssist.Client.DomainModel
{
    /// <summary>
    /// The launch values of the client UI, read from the first command-line argument as JSON.
    /// </summary>
    public class LaunchArgs
    {
        /// <summary>
        /// File of the certificate that the local WebSocket server must present; none for ws.
        /// </summary>
        public string CertificatePath { get; set; }
    }
}
