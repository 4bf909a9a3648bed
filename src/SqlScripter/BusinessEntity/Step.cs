/*
 * Describes one script step read from XML attributes. Its StepHandler is attached afterwards in
 * code, since Handler is excluded from serialization.
 */
using System.Xml.Serialization;
using SqlScripter.BusinessLogic;

namespace SqlScripter.BusinessEntity
{
    public class Step
    {
        #region Properties

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("params")]
        public string Params { get; set; }

        [XmlAttribute("flags")]
        public string Flags { get; set; }

        /// <summary>
        /// A missing boolean attribute deserializes as false, so steps stop on error, run
        /// synchronously and skip output logging unless the XML says otherwise.
        /// </summary>
        [XmlAttribute("continueOnError")]
        public bool ContinueOnError { get; set; }

        [XmlAttribute("async")]
        public bool Async { get; set; }

        [XmlAttribute("parallelism")]
        public int Parallelism { get; set; }

        [XmlAttribute("logOutput")]
        public bool LogOutput { get; set; }

        [XmlIgnore]
        public StepHandler Handler { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// XmlSerializer calls this parameterless constructor before it applies attributes. A step
        /// without a parallelism attribute therefore keeps -1, while one that has the attribute
        /// overrides it.
        /// </summary>
        public Step()
        {
            Parallelism = -1;
        }

        public override string ToString()
        {
            return string.Format("{0} {1} params: {2}", Name, Type, Params);
        }

        #endregion Methods
    }
}
