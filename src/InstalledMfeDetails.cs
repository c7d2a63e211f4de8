/*
 * One version.json entry per installed MFE: name, version and path, read and rewritten by
 * UIAutoUpgrade.
 */
using System.Text.Json.Serialization;

namespace Torritix.SupportAssist.Client.AppWire
{
    internal class InstalledMfeDetails
    {
        [JsonPropertyName("MfeName")]
        public string MFEName { get; set; }

        [JsonPropertyName("MFEVersion")]
        public string MFEVersion { get; set; }

        [JsonPropertyName("RelativePath")]
        public string RelativePath { get; set; }
    }
}
