/*
 * Holds the name and version of one scanned product.
 */
namespace Obrotro.LTSRAssistant.BusinessLogic.Data
{
    public class InstalledProduct
    {
        public string Name { get; set; }

        public string Version { get; set; }
    }
}
