// Working replacement for the product's cabinet library: hands on to Debian's cabextract.
using Torritix.SupportAssist.Client.Stubs;

namespace Torritix.SupportAssist.Client.Utilities.CabLib
{
    /// <summary>
    /// Extracts one cabinet file.
    /// </summary>
    public class CabExtractor
    {
        private readonly string cabFile;

        public CabExtractor(string cabFile)
        {
            this.cabFile = cabFile;
        }

        /// <summary>
        /// Extracts the cabinet's files, with their paths, into the folder; true on success.
        /// </summary>
        public bool ExtractCabFilesWithPath(string folder)
        {
            return ExternalTool.Run("cabextract", "-q", "-d", folder, cabFile) == 0;
        }
    }
}
