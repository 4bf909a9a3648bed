/*
 * Holds one database entry from the configuration. Its source and target names fall back to the
 * shared name when their own attributes are absent.
 */
using System.Xml.Serialization;

namespace SqlScripter.BusinessEntity
{
    public class Database
    {
        private string sourceName;
        private string targetName;

        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// Example: &lt;db name="Sales" targetName="Sales2"/&gt; gives SourceName "Sales" and
        /// TargetName "Sales2".
        /// </summary>
        [XmlAttribute("sourceName")]
        public string SourceName { get { return sourceName ?? Name; } set { sourceName = value; } }

        [XmlAttribute("targetName")]
        public string TargetName { get { return targetName ?? Name; } set { targetName = value; } }

        public override string ToString()
        {
            return Name;
        }
    }
}
