// Working replacement for the product's code-signing check: hands on to Debian's osslsigncode.
using Torritix.SupportAssist.Client.Stubs;

namespace Torritix.SupportAssist.Client.SecurityHelper
{
    /// <summary>
    /// Checks the Authenticode signatures of files.
    /// </summary>
    public class CertificateUtility
    {
        /// <summary>
        /// True when the file's signature verifies against the system's trusted roots, or against the
        /// file named by the environment variable CODE_SIGNING_CA_FILE.
        /// </summary>
        public bool ValidateFileCertificate(string file)
        {
            if (!File.Exists(file))
            {
                return false;
            }

            var caFile = Environment.GetEnvironmentVariable("CODE_SIGNING_CA_FILE");
            string[] trust = string.IsNullOrEmpty(caFile) ? [] : ["-CAfile", caFile];
            return ExternalTool.Run("osslsigncode", ["verify", "-in", file, .. trust]) == 0;
        }
    }
}
