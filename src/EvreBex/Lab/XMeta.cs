/*
 * Metadata that XmlSerializer maps from three XML attributes: a presence-value string and two
 * flags, which default to false when absent.
 */
using System;
using System.Xml.Serialization;

namespace EvreBex.Lab
{
    [Serializable]
    public class XMeta
    {
        public XMeta()
        {
        }
        [XmlAttribute]
        public string ValIndicatingPresence { get; set; }

        [XmlAttribute]
        public bool Compulsory { get; set; }

        [XmlAttribute]
        public bool NoSemiColumnSeparatorAfterIt { get; set; }
    }
}
