/*
 * Shapes of the upgrade catalog JSON: BaseUrl resolves each entry's DownloadPath, and each
 * MfeDetails carries a version plus include and exclude lists of agent versions.
 */
using System.Text.Json.Serialization;

//For JSON deserialization Program uses this class
namespace Torritix.SupportAssist.Client.AppWire
{
    public class BaseMfeDetails
    {
        [JsonPropertyName("BaseUrl")]
        public string BaseUrl { get; set; }

        [JsonPropertyName("MFEDetails")]
        public List<MfeDetails> MfeDetails { get; set; }
    }

    /// <summary>
    /// The catalog key for RelativePath is "Path"; ExistingLocation is set by UIAutoUpgrade from
    /// the matching installed entry's path.
    /// </summary>
    public class MfeDetails
    {
        [JsonPropertyName("MfeName")]
        public string MFEName { get; set; }

        [JsonPropertyName("MFEVersion")]
        public string MFEVersion { get; set; }

        [JsonPropertyName("Path")]
        public string RelativePath { get; set; }

        [JsonPropertyName("DownloadPath")]
        public string DownloadPath { get; set; }

        [JsonPropertyName("IncludeList")]
        public string[] IncludeList { get; set; }

        [JsonPropertyName("ExcludeList")]
        public string[] ExcludeList { get; set; }

        public string ExistingLocation { get; set; } 
    }
}
