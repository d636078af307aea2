/*
 * A name/value pair that XmlSerializer reads from or writes to two XML attributes.
 */
using System;
using System.Xml.Serialization;

namespace EvreBex.Lab
{
    [Serializable]
    public class XOption
    {
        public XOption()
        {
        }
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Value { get; set; }
    }
}
