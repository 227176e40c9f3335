namespace Obrotro.LTSRAssistant.BusinessLogic.Data
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// A machine is compliant when it had no error, holds a baseline product and all of them are compliant.
    /// </summary>
    public class MachineReport
    {
        public string Name { get; set; }

        public string Error { get; set; }

        public bool Compliant { get; set; }

        [XmlArrayItem("Component")]
        public List<ComponentReport> Components { get; set; } = new List<ComponentReport>();
    }
}
