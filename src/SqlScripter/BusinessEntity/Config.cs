/*
 * Maps the XML configuration document onto objects through XmlSerializer: a <configuration> root
 * with <source> and <target> connections, a <dbs> list of <db> entries and a <settings> list of
 * <add> entries.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using SqlScripter.BusinessLogic;
using LogConsole;

namespace SqlScripter.BusinessEntity
{
    [XmlRoot("configuration")]
    public class Config
    {
        public const string SourceGenericName = "Source";
        public const string TargetGenericName = "Target";

        [XmlIgnore]
        public string Name { get; set; }

        [XmlElement("source")]
        public ServerConnectionInfo Source { get; set; }

        [XmlElement("target")]
        public ServerConnectionInfo Target { get; set; }

        [XmlArray("dbs"), XmlArrayItem("db")]
        public List<Database> Databases { get; set; }

        [XmlArray("settings"), XmlArrayItem("add")]
        public List<MigrationSetting> XmlSettings { get; set; }

        /// <summary>
        /// This dictionary is not serialized. The &lt;add&gt; entries are read only into
        /// XmlSettings, and this property has no initializer, so it stays null after
        /// deserialization until code fills it.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, string> Settings { get; set; }
    }
}
