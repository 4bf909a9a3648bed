/*
 * Holds one server's name and credentials as read from XML attributes, plus a GenericName label
 * that is set in code and never serialized.
 */
using System.Xml.Serialization;

namespace SqlScripter.BusinessEntity
{
    public class ServerConnectionInfo
    {
        [XmlIgnore]
        public string GenericName { get; set; }
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("user")]
        public string User { get; set; }

        [XmlAttribute("password")]
        public string Password { get; set; }

        public override string ToString()
        {
            // GenericName comes first in the output, e.g. "Source SRV (User:u pass:p)".
            return string.Format("{3} {0} (User:{1} pass:{2})", Name, User, Password, GenericName);
        }
    }
}
