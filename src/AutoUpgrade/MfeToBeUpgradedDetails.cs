/*
 * Catalog MFE entry type with one extra settable ExistingPath string.
 */
namespace Torritix.SupportAssist.Client.AppWire.AutoUpgrade
{
    public class MfeToBeUpgradedDetails : MfeDetails
    {
        public string ExistingPath { get; set; }
    }
}
