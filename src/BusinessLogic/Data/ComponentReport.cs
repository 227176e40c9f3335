/*
 * Holds one component's installed version, its baseline releases and the resulting compliance
 * result.
 */
namespace Obrotro.LTSRAssistant.BusinessLogic.Data
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    public class ComponentReport
    {
        public string Name { get; set; }

        public string InstalledVersion { get; set; }

        [XmlArrayItem("Version")]
        public List<string> LTSRVersions { get; set; } = new List<string>();

        public bool Compliant { get; set; }
    }
}
