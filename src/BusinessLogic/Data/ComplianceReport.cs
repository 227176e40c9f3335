namespace Obrotro.LTSRAssistant.BusinessLogic.Data
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// The compliance report; the report XML is this object serialized.
    /// </summary>
    public class ComplianceReport
    {
        public string LTSRVersion { get; set; }

        public DateTime CreationTime { get; set; }

        public string ToolVersion { get; set; }

        public bool Compliant { get; set; }

        [XmlArrayItem("Machine")]
        public List<MachineReport> Machines { get; set; } = new List<MachineReport>();
    }
}
