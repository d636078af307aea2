/*
 * Maps the XML attributes ACK and ACK_PLUS onto two booleans; a missing attribute leaves its flag
 * false.
 */
using System;
using System.Xml.Serialization;

namespace EvreBex.Lab
{
    [Serializable]
    public class XResponse
    {
        public XResponse()
        {

        }

        [XmlAttribute("ACK")]
        public bool ResACK { get; set; }

        [XmlAttribute("ACK_PLUS")]
        public bool ResACK_PLUS { get; set; }
    }
}
