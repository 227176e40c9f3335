namespace Obrotro.LTSRAssistant.BusinessLogic.Data
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// The scan data XML: the LTSR version of the scanned site or machine and what each machine holds.
    /// </summary>
    [XmlRoot("LTSRAssistantScan")]
    public class ScanData
    {
        public string LTSRVersion { get; set; }

        [XmlArrayItem("Machine")]
        public List<ScannedMachine> Machines { get; set; } = new List<ScannedMachine>();
    }
}
