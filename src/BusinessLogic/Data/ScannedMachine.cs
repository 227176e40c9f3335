namespace Obrotro.LTSRAssistant.BusinessLogic.Data
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// One scanned machine: its Obrotro products, or the error that stopped its scan.
    /// </summary>
    public class ScannedMachine
    {
        public string Name { get; set; }

        public string Error { get; set; }

        [XmlArrayItem("Product")]
        public List<InstalledProduct> Products { get; set; } = new List<InstalledProduct>();
    }
}
