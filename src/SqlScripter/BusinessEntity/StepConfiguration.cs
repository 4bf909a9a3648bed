using System.Collections.Generic;
using System.Xml.Serialization;

namespace SqlScripter.BusinessEntity
{
    /// <summary>
    /// Root of the steps file Scripts\&lt;stepname&gt;.xml, read by ConfigReader.
    /// </summary>
    [XmlRoot("steps")]
    public class StepConfiguration
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("step")]
        public List<Step> Steps { get; set; }
    }
}
