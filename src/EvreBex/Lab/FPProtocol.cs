/*
 * Loads command definitions from XML, either embedded resources or a received element, and uses
 * them to turn client requests into command strings and replies back into XML. Each parsed
 * definition becomes one shared Command in the static All dictionary, keyed by its lowercased
 * spaceless name, with its raw text kept in AllXmlRaw. A request runs ClientXml2CmdWithVals (reset
 * and fill Args), then GetCmdString (build the string), then FillResponse (write Value attributes
 * into the Res elements). Because the same Command instance serves every request, argument values
 * and filled Res values stay on it until the next reset or fill.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using EvreBex.Common;
using EvreBex.Utils;

namespace EvreBex.Lab {
	/// <summary>
	/// One argument of a command definition; Val holds the client's value as text and GetCmdString
	/// turns it into wire form according to Type.
	/// </summary>
	public class Arg {
		public string Name { get; set; }
		public int LenMax { get; set; }
		public int LenMin { get; set; }
		public int MinusCharsForMaxLen { get; set; }
		public bool Compulsory { get; set; }
		/// <summary>
		/// Written just before a non-compulsory argument's value when that value is present; such
		/// arguments get no ';' separator.
		/// </summary>
		public string ValIndicatingPresence { get; set; }
		/// <summary>
		/// On a compulsory argument, drops the ';' that would otherwise come before the next
		/// compulsory argument.
		/// </summary>
		public bool NoSemiColumnSeparatorAfterIt { get; set; }
		public string DecimalFormat { get; set; }
		public string DateFormat { get; set; }
		public bool TimeOnly { get; set; }

		public ArgType Type { get; set; }
		public string Val { get; set; }
		/// <summary>
		/// Pairs of label and wire value; GetCmdString reads Item1 to find a "postponed" choice and
		/// appends its Item2.
		/// </summary>
		public List<Common.Tuple<string, string>> Choices = new List<Common.Tuple<string, string>>();
	}

	public class Command {
		public string Name { get; set; }
		public byte CmdByte { get; set; }
		public bool UseGSCmdForMaxLen { get; set; }
		public int CmdID { get; set; }
		internal bool ResACK { get; set; }
		internal bool ResACK_PLUS { get; set; }
		/// <summary>
		/// Set when the first ResFormatRaw contains braces; FillResponse then accepts a shorter
		/// reply and fills the missing results with "0".
		/// </summary>
		internal bool ResesHasNonCompulsory { get; set; }
		public string XmlRaw { get; set; }
		public XElement Xml { get; set; }
		public IEnumerable<XElement> XmlReses { get; set; }
		public string XmlFile { get; set; }

		/// <summary>
		/// Looked up by ClientXml2CmdWithVals with the same Name2LowerSpaceless key; Dictionary.Add
		/// throws on a second definition with the same key.
		/// </summary>
		static public Dictionary<string, Command> All = new Dictionary<string, Command>();
		static public Dictionary<string, string> AllXmlRaw = new Dictionary<string, string>();
		internal List<Arg> Args = new List<Arg>();


		/// <summary>
		/// CmdByte values 241, 254 and 255 take the custom branch of GetCmdString, which handles
		/// values above 240.
		/// </summary>
		public bool IsTest() { return CmdByte == 171; }
		public bool IsReadRaw() { return CmdByte == 255; }
		public bool IsWriteRaw() { return CmdByte == 254; }
		public bool IsDirectCmd() { return CmdByte == 241; }

		/// <summary>
		/// Only resources whose name has "s_" after its first character and also contains ".xml"
		/// are parsed; an error in one resource is logged and the loop goes on with the rest.
		/// </summary>
		internal static void ReadAndParseAll() {
			Log.Info("Parsing defs..");
			var time = DateTime.Now;
			var ass = Assembly.GetExecutingAssembly();
			var resNames = ass.GetManifestResourceNames();
			foreach(string resName in resNames) {
				var posStart = resName.IndexOf("s_");
				var posEnd = resName.IndexOf(".xml");
				if(posStart > 0 && posEnd > 0) {
					try {
						using(Stream stream = ass.GetManifestResourceStream(resName))
						using(StreamReader reader = new StreamReader(stream)) {
							var text = reader.ReadToEnd();
							_readAndParse(text, resName);
						}
					} catch(Exception ex) {
						Log.Err(ex.Message + "  " + resName);
					}
				}
			}
			Log.Info("Parsing defs done. " + ((int) (DateTime.Now - time).TotalMilliseconds).ToString() + " ms.");
		}
		/// <summary>
		/// A deserialization failure is logged and adds nothing. On success, the Response element
		/// loses Desc, Options, ResFormatRaw and every Res MaxLen attribute, so the Res elements
		/// FillResponse fills carry only name, type and format data. Definitions with ResACK set
		/// get no XmlReses.
		/// </summary>
		private static void _readAndParse(string text, string file_or_res_name) {
			using(TextReader tr = new StringReader(text)) {
				var serializer = new XmlSerializer(typeof(XCommand));
				XCommand c = null;
				try {
					c = serializer.Deserialize(tr) as XCommand;
				}
				catch(Exception ex) {
					Log.Err(ex.Message + U.nl + ex.InnerException?.ToString());
				}
				if(c != null) {
					var com = c.ToCommand();
					com.XmlRaw = text;
					com.Xml = XElement.Parse(com.XmlRaw);
					com.XmlFile = file_or_res_name;
					var resp = com.Xml.Element("Response");
					if(!com.ResACK && resp != null) {
						resp.Descendants("Desc").Remove();
						resp.Descendants("Options").Remove();
						var resesForModify = resp.Elements("ResFormatRaw");
						// Any and First run before the Remove below, so the brace check sees the
						// ResFormatRaw text before it is deleted.
						if(resesForModify.Any()) {
							var resFmtRaw = resesForModify.First();
							if(resFmtRaw.Value.Contains("{") && resFmtRaw.Value.Contains("}"))
								com.ResesHasNonCompulsory = true;
						}
						resesForModify.Remove();
						foreach(var xer in resp.Elements("Res")) {
							xer.Attributes("MaxLen").Remove();
						}
						// This is a lazy query over the live Response element, so each
						// enumeration, including every ElementAt in FillResponse, walks the
						// current tree again.
						com.XmlReses = resp.Elements("Res");
					}
					All.Add(com.Name.Name2LowerSpaceless(), com);
					AllXmlRaw.Add(file_or_res_name, text);
				}
			}
		}

		/// <summary>
		/// Replaces all definitions with those in the received element, unless its
		/// GenerationTimeStamp equals U.VerDefs and at least three commands are already loaded. A
		/// missing ServerStartupSettings or timestamp throws before anything is cleared, so the old
		/// definitions stay. ServerIsBooting is true for the whole call and is reset in finally,
		/// also on the early return.
		/// </summary>
		internal static void ParseAndReplaceAll(XElement allcmds) {
			Log.Info("Received defs2...");
			var time = DateTime.Now;
			try {
				ServMgr.ServerIsBooting = true;
				var xeSvrS = allcmds.Elements().FirstOrDefault(xe => xe.Name == "ServerStartupSettings");
				if(xeSvrS == null)
					throw new Exception("can not find ServerStartupSettings in received defs");
				var xeGenTS = xeSvrS.Element("GenerationTimeStamp");
				if(xeGenTS == null)
					throw new Exception("can not find GenerationTimeStamp in received defs");
				if(U.VerDefs.Trim() == xeGenTS.Value.Trim()) {
					// With the same timestamp but fewer than three commands loaded, for example
					// after embedded resources failed to parse, the definitions are parsed again.
					if(All.Count < 3) {
						Log.Info("Parsing defs2...:" + xeGenTS.Value);
					} else {
						Log.Info("Server already using the same defs:" + xeGenTS.Value);
						return;
					}
				}
				All.Clear();
				AllXmlRaw.Clear();
				// ServerStartupSettings goes to ServMgr.ParseStartupSettings; every other child is
				// parsed as a command keyed by its Name attribute, and a failing child is logged
				// and skipped.
				foreach(var xe in allcmds.Elements()) {
					try {
						if(xe.Name == "ServerStartupSettings") {
							ServMgr.ParseStartupSettings(xe);
							continue;
						}
						var text = xe.ToString();
						_readAndParse(text, xe.GetAttributeValue("Name"));
					} catch(Exception ex) {
						Log.Err(ex.Message);
					}
				}
			} catch(Exception ex) {
				Log.Err("Parsing2 err:" + U.nl + ex.Message);
			} finally {
				ServMgr.ServerIsBooting = false;
			}
			Log.Info("Defs2 parsed. " + All.Count.ToString() + "-" + ((int) (DateTime.Now - time).TotalMilliseconds).ToString());
		}


		/// <summary>
		/// Trailing ';' characters are trimmed before the split, so "12;A;" gives two fields, "12"
		/// and "A". A read-raw command gets the whole reply in its first Res, and a lone "@" goes
		/// into the first Res unchanged. A longer reply only logs a warning (none for direct
		/// commands). A shorter one throws unless CmdByte is 0x20 or the definition has optional
		/// results.
		/// </summary>
		internal IEnumerable<XElement> FillResponse(string resp) {
			if(Debugger.IsAttached && CmdByte == 0x52)//82          ,std //RP
				Debugger.Break();
			resp = resp.TrimEnd(';');
			var resSplit = resp.Split(';');
			if(IsReadRaw()) {
				XmlReses.ElementAt(0).SetAttributeValue("Value", resp);
				return XmlReses;
			} else if(resSplit.Length == 1 && resSplit[0].Trim() == "@") {
				if(XmlReses.Count() >= 1) {
					XmlReses.ElementAt(0).SetAttributeValue("Value", "@");
					return XmlReses;
				}
			}
			var enc = Normevio.FP.TextEncoding;
			var xrc = XmlReses.Count();
			if(xrc != resSplit.Length) {
				if(xrc < resSplit.Length) {
					if(IsDirectCmd() == false)
						Log.Warn("Response from FP is longer than expected! Definitions are not the latest.");
				}
				else if(xrc > resSplit.Length) {
					//DPRINTRELEASE and DEPRINT release could have flags with single char definition.
					//switch for for commands with optional response result
					if(CmdByte != 0x20 && !ResesHasNonCompulsory)
						throw new ServException(ErrorCode.ServMismatchBetweenDefinitionAndFPResult, null, "Response from FP is shorter from expected");
				}
			}
			for(int i = 0; i < xrc; i++) {
				var xr = XmlReses.ElementAt(i);
				// For CmdByte 0x20 every Res reads the first field; with optional results a
				// missing field reads as "0".
				var fpres = CmdByte == 0x20 ? resSplit[0] : 
					(this.ResesHasNonCompulsory && (i >= resSplit.Length)) ? "0" : resSplit[i];
				var type = xr.GetAttributeValue("Type");
				switch(type) {
				default:
					//Received definitions by server are with obsolete version.Please update the service software.
					xr.SetAttributeValue("Value", fpres);
					Log.Warn("Res tag with unknown Type !?" + U.nl + xr);
					break;
				case "Text":
					if(IsDirectCmd()) {
						xr.SetAttributeValue("Value", resp);
					} else {
						xr.SetAttributeValue("Value", fpres);
					}
					break;
				case "Decimal":
				case "Decimal_with_format":
					// Keeps only digits, '.', ',' and '-', so " -12.50 " becomes "-12.50".
					string ostensiblyDecimal = new string(fpres.Where(c => char.IsDigit(c) || c == '.' || c == ',' || c == '-').ToArray());
					xr.SetAttributeValue("Value", ostensiblyDecimal);
					break;
				case "Decimal_plus_80h":
					// one letter for int value from 0 to 80
					if(fpres.Length!=1)
						throw new ServException(ErrorCode.ServMismatchBetweenDefinitionAndFPResult, null, "fp result field+80h has len " + fpres.Length);
					// The single character's first encoded byte minus 0x80 is the value, so byte
					// 0x85 gives "5".
					var arrD = enc.GetBytes(fpres[0].ToString());
					xr.SetAttributeValue("Value", (arrD[0] - 0x80).ToString());
					break;
				case "Flags":
					// one letter for enum, like flags.
					if(fpres.Length != 1)
						throw new ServException(ErrorCode.ServMismatchBetweenDefinitionAndFPResult, null, "fp result field Flags has len " + fpres.Length);
					// Stores the character's first encoded byte as a number, so a character
					// encoded as 0x41 gives "65".
					var arrF = enc.GetBytes(fpres[0].ToString());
					xr.SetAttributeValue("Value", arrF[0].ToString());
					break;
				case "Status":
					//soft errors, hardware errors, port status, etc..
					var arr = enc.GetBytes(fpres);
					// Byte and Bit pick one bit of the encoded reply; with Byte=1, Bit=3 and a
					// second byte of 0x08 the value is 1. An index past the reply's end leads to
					// "?".
					var bi = int.Parse(xr.GetAttributeValue("Byte"));
					var bb = int.Parse(xr.GetAttributeValue("Bit"));
					try {
						xr.SetAttributeValue("Value", (arr[bi] & (1 << bb)) > 0 ? 1 : 0);
					} catch {
						xr.SetAttributeValue("Value", "?");
						Log.Err("Mismatch between FP status response and Protocol definition");
					}
					break;
				case "DateTime":
					try {
						DateTime dt;
						//for 2013 you can get 000013
						bool isEmpty = fpres.ToCharArray().Where(c => char.IsDigit(c)).All(c => c == '0');
						if(isEmpty)
							dt = DateTime.MinValue;
						else {
							string format = xr.GetAttributeValue("Format");
							try {
								dt = DateTime.ParseExact(fpres, format, CultureInfo.InvariantCulture);
							}
							catch(FormatException) {
								// If the defined separators do not match, the format is retried
								// with '-' and '.' swapped, so "dd-MM-yy" is retried as
								// "dd.MM.yy".
								if(format.Contains("-"))
									format = format.Replace("-", ".");
								else
									format = format.Replace(".", "-");
								dt = DateTime.ParseExact(fpres, format, CultureInfo.InvariantCulture);
							}
						}
						// Output uses the same "dd-MM-yyyy HH:mm:ss" layout that GetCmdString
						// requires for DateTime arguments.
						xr.SetAttributeValue("Value", dt.ToString("dd-MM-yyyy HH:mm:ss"));
					} catch(Exception) {
						throw new ServException(ErrorCode.ServMismatchBetweenDefinitionAndFPResult, null, "Mismatch between FP DateTime format and definition");
					}
					break;
				case "Option":
				case "OptionHardcoded":
					xr.SetAttributeValue("Value", fpres);
					break;
				}
			}
			return XmlReses;
		}

		/// <summary>
		/// Needed because the Command is shared: without it, values from an earlier request would
		/// stay in arguments the next request leaves out. OptionHardcoded values are kept since
		/// they come from the definition.
		/// </summary>
		public void ResetCmdArgVals() {
			foreach(var arg in this.Args.Where(a => a.Type != ArgType.OptionHardcoded)) {
				if(arg.Val != "") {
					arg.Val = "";//for debugging optionsHardcoded
				}
			}
		}

		/// <summary>
		/// Returns the shared definition with Val filled from the request's Arg elements. Names on
		/// both sides are compared in Name2LowerSpaceless form. With no Args element, the command
		/// is returned with every argument but the hardcoded ones cleared. An Args element with no
		/// Arg children throws when the command has any argument that is not hardcoded.
		/// </summary>
		public static Command ClientXml2CmdWithVals(XElement cxml) {
			Command hostCmd = null;
			var cmdName = cxml.Attribute("Name");
			if(cmdName == null)
				throw new ServException(ErrorCode.ClientAttrDefMissing, "command attribute name not found");
			if(All.TryGetValue(cmdName.Value.Name2LowerSpaceless(), out hostCmd)) {
				hostCmd.ResetCmdArgVals();
				var cmdArgs = cxml.Element("Args");
				if(cmdArgs != null) {
					var cArgs = cmdArgs.Elements("Arg");
					if(cArgs.Count() == 0 && hostCmd.Args.Where(a => a.Type != ArgType.OptionHardcoded).Count() > 0)
						throw new ServException(ErrorCode.ClientArgDefMissing, "Args missing in request");
					foreach(var cAttrArgX in cArgs) {
						var cAttrArgName = cAttrArgX.Attribute("Name");
						if(cAttrArgName == null)
							throw new ServException(ErrorCode.ClientAttrDefMissing, "argument attribute name not found");
						var target = hostCmd.Args.FirstOrDefault(a => a.Name.Name2LowerSpaceless() == cAttrArgName.Value.Name2LowerSpaceless());
						if(target == null)
							throw new ServException(ErrorCode.ServArgDefMissing, "attribute name " + cAttrArgName.Value + " not found in server definitions");
						target.Val = cAttrArgX.Attribute("Value").Value;
					}
				}
				return hostCmd;
			}
			throw new ServException(ErrorCode.ServDefMissing, "Command \"" + cmdName.Value + "\" not found in server definitions");
		}

		/// <summary>
		/// Builds the command text: the command character (a brace is doubled), then each argument
		/// in definition order. Any exception, including ServExceptions raised inside, is wrapped
		/// as ServCreateCmdString.
		/// </summary>
		internal string GetCmdString() {
			int compulsoryCount = 0; char c;
			try {
				var sb = new StringBuilder();
				if(CmdByte > 240) {
					//Custom command. The rest of args are defined in args
					switch(CmdByte) {
					// Braces in the input are doubled like a brace command character, then
					// "[0xHH]" escapes are turned into bytes.
					case 0xF1: //direct cmd
						var argInput = this.Args.Where(a => a.Name == "Input").FirstOrDefault();
						if(argInput == null)
							throw new ServException(ErrorCode.ServArgDefMissing, "Can not find  Arg Input of direct cmd");
						//new character in TextBox => \r\n. Equalize it to hex  "0D 0A" for example
						return fix_hex_pattern(argInput.Val.Replace("}", "}}").Replace("{", "{{"));
					case 0xFE: //write raw
						var argBytes = this.Args.Where(a => a.Name == "Bytes").FirstOrDefault();
						if(argBytes == null)
							throw new ServException(ErrorCode.ServArgDefMissing, "Can not find  Arg Bytes of witeCmd cmd");
						return argBytes.Val;
					// A CmdByte above 240 that is none of these three skips the command character
					// and goes on to the argument loop.
					case 0xFF: //read raw
						return "ReadRaw";
					}
				} else {
					c = (char) CmdByte;
					sb.Append(c);
					if(c == '{' || c == '}')
						sb.Append(c);
				}
				foreach(var arg in Args) {
					//all optional args with no value will be skipped,
					//except option payment and all args with a bool "presence value" set to true
					if(arg.Compulsory == false) {
						// An Option holding a single space counts as not set, like an empty value.
						if(string.IsNullOrEmpty(arg.Val) || (arg.Type == ArgType.Option && arg.Val == " ")) {
							continue;
						}
						sb.Append(arg.ValIndicatingPresence);
					} else {
						//all ;chars right after a '&' char will also be skipped.. for now CancelSale after P
						if(compulsoryCount > 0)
							sb.Append(";");
						// Removes the ';' just added when the previous compulsory argument forbids a
						// separator after it.
						if(compulsoryCount > 0 && Args.Where(a => a.Compulsory).ElementAt(compulsoryCount - 1).NoSemiColumnSeparatorAfterIt && sb.Length >= 2)
							sb.Remove(sb.Length - 1, 1);//remove last ;
						compulsoryCount++;
					}
					switch(arg.Type) {
					case ArgType.OptionHardcoded:
						sb.Append(arg.Val);
						break;
					case ArgType.Decimal_plus_80h:
						int tstVal;
						// The value must parse as an int; it is sent as the single character whose
						// encoded byte is value plus 0x80, so "5" becomes byte 0x85.
						if(arg.Val.Length == 0 || !int.TryParse(arg.Val, out tstVal))
							goto default;
						var enc = Normevio.FP.TextEncoding;
						if(enc == null) {
							enc = Encoding.GetEncoding(1252);
							Log.Warn("Using default encoding");
						}
						sb.Append(enc.GetString(new byte[] { (byte) (int.Parse(arg.Val) + 0x80) }));
						break;
					case ArgType.Decimal:
					case ArgType.Decimal_with_format:
						decimal val;
						if(!arg.Val.TryParseDec(out val)) {
							goto default;
						}
						// Plain Decimal sends the client's own text with ',' turned into '.', so
						// "12,5" is sent as "12.5".
						if(arg.Type == ArgType.Decimal)
							sb.Append(arg.Val.Replace(',', '.'));
						else if(arg.Type == ArgType.Decimal_with_format) {
							var ca = arg.DecimalFormat.ToCharArray();
							// Counts format characters other than '0' and '.'; one is allowed and
							// is treated as a suffix.
							var extraChars = ca.Count(cc => cc != '0' && cc != '.');
							if(extraChars > 1) {
								// len  "{1:n2}" or  "{1:n}",   anything more is such behavior is indefined
								//Received definitions by server are with obsolete version. Please update the service software.
								goto default;
							}
							if(extraChars == 1) {
								// {1:n0!} where exclamation mark is additional char that should be removed when arg Val is 0.
								char lastChar = ca[ca.Length - 1];
								// With format "0.00!" and value 3, the number is formatted with
								// "0.00" and the suffix added, giving "3.00!".
								sb.Append(val.ToString(arg.DecimalFormat.TrimEnd(lastChar)).Replace(',', '.') + lastChar.ToString());
							} else
								sb.Append(val.ToString(arg.DecimalFormat).Replace(',', '.'));
						}
						break;
					case ArgType.Text:
						// Val itself is overwritten with the escaped text before the length is
						// fitted with fix_len.
						arg.Val = fix_hex_pattern(arg.Val);
						sb.Append(arg.Val.fix_len(arg.LenMax));
						break;
					case ArgType.DateTime:
						try {
							// Client dates must be in "dd-MM-yyyy HH:mm:ss" and are rewritten in
							// the argument's DateFormat.
							DateTime dt = DateTime.ParseExact(arg.Val, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
							sb.Append(dt.ToString(arg.DateFormat));
						} catch(Exception ex) {
							throw new Exception(ex.Message + U.nl + "Date format should be  'dd-MM-yyyy HH:mm:ss'");
						}
						break;
					case ArgType.Option:
						//special cases, when order of arg vals is mandatory and it is fixed
						//otherwise you are sure nothing should be ever replaced, replace your logic, not the code :)
						//HACK so if "Postponed" is chosen for payment at the moment, option should be overidden to postponed
						if(CmdByte == 0x30 && ServMgr.OverridePostponedPrinting) // cash mbon
						{
							// The first choice whose label contains "postponed" in any case
							// replaces the client's value.
							var optPostponedVal = arg.Choices.FirstOrDefault(ch => ch.Item1.ToLower().Contains("postponed"));
							if(optPostponedVal != null) {
								sb.Append(optPostponedVal.Item2);
								break;
							}
						}
						sb.Append(arg.Val);
						break;
					case ArgType.Flags:
						//00	//UniqueSaleNumber
						byte tstVal2;
						// The value must be a byte 0 to 255 and is sent as the character with that
						// code, so "65" becomes 'A'.
						if(arg.Val.Length == 0 || !byte.TryParse(arg.Val, out tstVal2)) {
							goto default;
						}
						sb.Append((char) tstVal2);
						break;
					default:
						// Reached for unhandled types and, through goto, for values that fail to
						// parse.
						Ext.Throw("the value of " + arg.Name + " is not valid");
						break;
					}
				}
				var ret = sb.ToString();
				// A final pass turns "[0xHH]" escapes anywhere in the built string into their
				// characters.
				fix_hex_pattern(ref ret);
				return ret;
			} catch(Exception ex) {
				throw new ServException(ErrorCode.ServCreateCmdString, ex, "Building command failed");
			}
		}

		/// <summary>
		/// Gives e.g. "Name(A=,B=)" from the arguments that are not hardcoded.
		/// </summary>
		public string GetGetRepresentation() {
			string[] notCmdArg = this.Args.Where(a => a.Type != ArgType.OptionHardcoded)
				.Select(a => a.Name + "=").ToArray();
			return this.Name + "(" + string.Join(",", notCmdArg) + ")";
		}

		private static string fix_hex_pattern(string inp) {
			fix_hex_pattern(ref inp);
			return inp;
		}
		/// <summary>
		/// Replaces each "[0xHH]" with the character for that byte in the printer encoding and
		/// returns how many were replaced. An escape that is not hex is left as it is.
		/// </summary>
		private static int fix_hex_pattern(ref string r) {
			int ind = 0;
			int indSlf = 0;
			int count = 0;
			try {
				// Each pass starts searching one position further than the last, and a match needs
				// the full six characters "[0xHH]", so "x[0x0A]y" becomes x, the character for
				// byte 0x0A, then y. Any exception ends the scan and returns the count so far,
				// keeping the replacements made until then.
				while((ind = r.IndexOf("[0x", indSlf++)) > -1) {
					if(r.Length >= ind + 5 + 1) {
						byte hex;
						var str0x = r.Substring(ind + 3, 2);
						if(r[ind + 5] == ']' && Byte.TryParse(str0x, System.Globalization.NumberStyles.HexNumber, null, out hex)) {
							var a = r.Substring(0, ind);
							var b = r.Substring(ind + 6);
							var s = Normevio.FP.TextEncoding.GetString(new byte[] { hex });
							r = a + s + b;
							Log.Info("hex patern found. replacing 0x" + str0x + " with '" + s + "'");
							count++;
						}
					}
				}
			} catch {
			}
			return count;
		}
	}
}
