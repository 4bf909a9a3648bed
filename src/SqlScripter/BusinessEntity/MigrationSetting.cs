using System.Xml.Serialization;

namespace SqlScripter.BusinessEntity
{
    /// <summary>
    /// One &lt;add key="..." value="..."/&gt; entry of config.xml's settings.
    /// </summary>
    public class MigrationSetting
    {
        [XmlAttribute("key")]
        public string Key { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }
    }
}
