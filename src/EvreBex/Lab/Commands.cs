/*
 * Describes device commands as XML, where each Command element carries its arguments, argument
 * options, metadata and expected response, for reading and writing with XmlSerializer. ToCommand
 * turns one XCommand into the runtime Command, copying each XArgument into an Arg in document
 * order. Text attributes such as the command byte and argument type are stored as strings and are
 * parsed only during that conversion.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using EvreBex.Common;
namespace EvreBex.Lab
{
        [Serializable]
        [XmlRootAttribute("Command")]
        public class XCommand
        {
            [XmlAttribute]
            public string Name { get; set; }
            [XmlAttribute]
            public string CmdByte { get; set; }
            [XmlAttribute]
            public int CmdID { get; set; }
            [XmlElement]
            public string FPOperation { get; set; }
            [XmlArray("Args")]
            [XmlArrayItem("Arg", typeof(XArgument))]
            public XArgument[] Args { get; set; }
            [XmlElement]
            public string ArgsFormatRaw { get; set; }            
            [XmlElement]
            public XResponse Response { get; set; }
            public override string ToString()
            {
                return Name;
            }
            /// <summary>
            /// With no Response element, the command defaults to expecting ACK and not ACK_PLUS.
            /// </summary>
            public Command ToCommand()
            {
                Command cmd = new Command
                {
                    Name = Name,
                    CmdByte = Convert.ToByte(CmdByte, 16),
                    CmdID = CmdID,
                    ResACK = Response == null ? true : Response.ResACK,
                    ResACK_PLUS = Response == null ? false : Response.ResACK_PLUS,
                };
                if (Args != null)
                {
                    foreach (XArgument xAscArg in Args)
                    {
                        Arg cmdArg = new Arg();
                        cmdArg.Name = xAscArg.Name;
                        cmdArg.Val = xAscArg.Value;
                        // Enum.Parse is case-sensitive here and throws when Type doesn't name an
                        // ArgType member, so one bad argument aborts the whole conversion.
                        cmdArg.Type = (ArgType)Enum.Parse(typeof(ArgType), xAscArg.Type);
                        cmdArg.LenMax = xAscArg.MaxLen;
                        // Format goes to DecimalFormat or DateFormat depending on the parsed type,
                        // and is dropped for every other type.
                        cmdArg.DecimalFormat = cmdArg.Type == ArgType.Decimal_with_format ? xAscArg.Format : null;
                        cmdArg.DateFormat = cmdArg.Type == ArgType.DateTime ? xAscArg.Format : null;
                        cmdArg.Compulsory = true; // default behavior
                        if (xAscArg.Meta != null) // can be null if parameter was not needed
                        {
                            // Meta replaces the default, so a Meta element that leaves Compulsory
                            // unset makes the argument optional.
                            cmdArg.Compulsory = xAscArg.Meta.Compulsory;
                            cmdArg.ValIndicatingPresence = xAscArg.Meta.ValIndicatingPresence;
                            cmdArg.NoSemiColumnSeparatorAfterIt = xAscArg.Meta.NoSemiColumnSeparatorAfterIt;
                        }
                        if (xAscArg.Options != null)
                        {
                            foreach (var option in xAscArg.Options)
                                cmdArg.Choices.Add(EvreBex.Common.Tuple.Create(option.Name, option.Value));
                        }
                        cmd.Args.Add(cmdArg);
                    }
                }
                return cmd;
            }
        }
        [Serializable]
        public class XArgument
        {
            [XmlAttribute]
            public string Name { get; set; }
            [XmlAttribute]
            public string Value { get; set; }
            [XmlAttribute]
            public string Type { get; set; }
            [XmlAttribute]
            public int MaxLen { get; set; }
            /// <summary>
            /// Only Decimal_with_format and DateTime arguments use this when converted.
            /// </summary>
            [XmlAttribute]
            public string Format { get; set; }
            [XmlArray("Options")]
            [XmlArrayItem("Option", typeof(XOption))]
            public XOption[] Options { get; set; }
            [XmlElement]
            public XMeta Meta { get; set; }

            public override string ToString()
            {
                return Name;
            }
        }
}
