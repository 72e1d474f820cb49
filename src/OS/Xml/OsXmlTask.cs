/*
 * Models a task message as a tree of named arguments and converts it to and from an XML text
 * format. Argument is the tree node: a name with either a text value or a list of child arguments,
 * built by hand, by factories for data-file and callback descriptions, or from parsed XML; its
 * From* methods read typed values and fall back to a logged default. Command is an Argument that
 * always has a child list. OsXmlTask holds an ordered list of commands plus task and reply ids;
 * ToXml writes them under a task element whose bytes attribute records the total UTF-8 length, and
 * FromXml parses such text back, taking the reply status from a reportstatus command.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Velneto.LorsaTix.OS.Logging;
using System.Runtime.InteropServices;

namespace Velneto.LorsaTix.OS.Xml
{
[ComVisible( true )]
    public class OsXmlTask
    {
        /// <summary>
        /// A node is a leaf when Arguments is null, with Value carrying its text, and an inner node
        /// otherwise. ToXml and ToString use exactly that null test, so an empty list still counts
        /// as an inner node and is written as an empty element pair.
        /// </summary>
        public class Argument
        {
            private string m_strName;
            private string m_strValue;
            private List<Argument> m_listSubArguments;
            private string m_strXml;
            
            /// <summary>
            /// With a_blAddCDATA the value goes through ToCDATA, which turns null or empty into "";
            /// without it, null is stored as "". Either way Value is never null after this
            /// constructor. The caller's list object itself becomes Arguments.
            /// </summary>
            public Argument( string a_strName, string a_strValue, bool a_blAddCDATA = false, List<Argument> a_listArguments = null)
            {
                Name = a_strName;
                Value = a_blAddCDATA ? ToCDATA( a_strValue ) : a_strValue == null ? "" : a_strValue;
                Arguments = a_listArguments;
                XmlText = null;
            }

            public Argument( string a_strName, List<Argument> a_listArguments = null )
            {
                Name = a_strName;
                Value = "";
                Arguments = a_listArguments;
                XmlText = null;
            }

            /// <summary>
            /// A null child leaves Arguments null, so the result is a leaf with an empty value
            /// rather than a node with no children.
            /// </summary>
            public Argument( string a_strName, Argument a_listArgument )
            {
                Name = a_strName;
                Value = "";
                if (a_listArgument == null)
                {
                    Arguments = null;
                }
                else
                {
                    Arguments = new List<Argument>();
                    Arguments.Add( a_listArgument );
                }
                XmlText = null;
            }

            public Argument( XmlNode a_xmlnode )
            {
                Name = a_xmlnode.Name;
                XmlText = a_xmlnode.OuterXml;
                // A node without child elements is a leaf: its text becomes Value. Otherwise every
                // child becomes a sub-argument, whatever its node type.
                if (a_xmlnode.SelectSingleNode( "*" ) == null)
                {
                    // InnerText joins all text below the node, so <datasize>512</datasize> gives
                    // "512" and CDATA content arrives without its wrapper.
                    Value = a_xmlnode.InnerText;
                    Arguments = null;
                }
                else
                {
                    Value = "";
                    Arguments = new List<Argument>();

                    for (XmlNode xmlnodeChild = a_xmlnode.FirstChild; xmlnodeChild != null; xmlnodeChild = xmlnodeChild.NextSibling)
                    {
                        Arguments.Add( new Argument( xmlnodeChild ) );
                    }
                }
            }

            /// <summary>
            /// Returns null for null or empty input and for any parse error, logging the message at
            /// Info level instead of throwing.
            /// </summary>
            public static Argument FromXml( string a_strXml )
            {
                try
                {
                    if (!(string.IsNullOrEmpty( a_strXml )))
                    {
                        XmlDocument xmldocument = new XmlDocument();
                        // With no resolver, external entities and DTDs referenced by the text are
                        // not fetched.
                        xmldocument.XmlResolver = null;
                        xmldocument.LoadXml( a_strXml );
                        XmlNode xmlnodeFirstChild = xmldocument.FirstChild;
                        // A leading <?xml ...?> declaration is a sibling of the root element, so
                        // it is skipped to reach the element itself.
                        while (xmlnodeFirstChild != null && xmlnodeFirstChild.NodeType == XmlNodeType.XmlDeclaration)
                        {
                            xmlnodeFirstChild = xmlnodeFirstChild.NextSibling;
                        }
                        return new Argument( xmlnodeFirstChild );
                    }
                }
                catch (Exception exceptionXml)
                {
                    OsLog.WriteMessage( "Error parsing xml", Level.Info );
                    OsLog.WriteMessage( exceptionXml.Message, Level.Info );
                }
                return null;
            }

            /// <summary>
            /// Debug form: a leaf prints as {name,value} and a node as name(child,child). Example:
            /// node "cb" with leaves a=1 and b=2 prints cb({a,1},{b,2}); a node with an empty list
            /// prints cb().
            /// </summary>
            public override string ToString()
            {
                if (Arguments == null)
                {
                    return "{" + Name + "," + Value+"}";
                }
                else
                {
                    string str = Name + "(";
                    if (Arguments.Count > 0)
                    {
                        foreach (Argument a in Arguments)
                        {
                            str += a.ToString();
                            str += (",");
                        }
                        //cut off the last comma
                        str = str.Remove( str.Length - 1 );
                    }
                    str += ")";
                    return str;
                }
            }

            /// <summary>
            /// Searches only direct children and returns the first exact, case-sensitive name
            /// match; an empty name, a leaf or no match gives null.
            /// </summary>
            public Argument FindArgument( string a_strArgumentName )
            {
                if (string.IsNullOrEmpty( a_strArgumentName ) ||
                    Arguments == null)
                {
                    return null;
                }
                foreach (Argument m in Arguments)
                {
                    if (a_strArgumentName == m.Name)
                    {
                        return m;
                    }
                }
                return null;
            }

            /// <summary>
            /// Int32.Parse throws on null, non-numeric or out-of-range text; each case is caught,
            /// logged with the value, and a_iDefault returned. Example: "42" gives 42, "4x" or
            /// "3000000000" gives the default. FromLong below follows the same rule with the 64-bit
            /// range.
            /// </summary>
            public int FromInt( int a_iDefault = 0 )
            {
                try
                {
                    return Int32.Parse( Value );
                }
                catch
                { }
                OsLog.WriteMessage( (Value == null ? "null" : Value) + " must be a number", Level.Info );
                return a_iDefault;
            }

            public long FromLong( long a_lDefault = 0 )
            {
                try
                {
                    return Int64.Parse( Value );
                }
                catch
                { }
                OsLog.WriteMessage( (Value == null ? "null" : Value) + " must be a number", Level.Info );
                return a_lDefault;
            }

            /// <summary>
            /// Only the exact lowercase "on" and "off" match; "On" or "1" logs the argument's name
            /// and yields a_blDefault. FromTrueFalse applies the same rule to "true" and "false".
            /// </summary>
            public bool FromOnOff( bool a_blDefault = false )
            {
                string str = Value;
                if (str == "on")
                {
                    return true;
                }
                else if (str == "off")
                {
                    return false;
                }
                OsLog.WriteMessage( (Name == null ? "null" : Name) + " must be on or off", Level.Info );
                return a_blDefault;
            }

            /// <summary>
            /// The value must end with "_dpi", and splitting on that suffix with empty entries
            /// removed must leave exactly one integer piece. Example: "300_dpi" splits to ["300"]
            /// and returns 300; "_dpi" splits to nothing and "3_dpi00_dpi" to two pieces, so both
            /// log and return the default. A missing value goes only to the debug log.
            /// </summary>
            public int FromResolution( int a_iDefault = 0 )
            {
                if (string.IsNullOrEmpty( Value ))
                {
                    OsLog.WriteDebugMessage( "No resolution value, so using default: " + a_iDefault, Level.Info );
                    return a_iDefault;
                }
                if (Value.EndsWith( s_strDPI ))
                {
                    string[] strarrayValues = Value.Split( new string[] { s_strDPI }, 
                                                           StringSplitOptions.RemoveEmptyEntries );
                    int iResolution;
                    if (strarrayValues.Length == 1 && Int32.TryParse( strarrayValues[0], out iResolution ))
                    {
                        return iResolution;
                    }
                }
                OsLog.WriteMessage( "Unexpected resolution: " + Value, Level.Info );
                return a_iDefault;
            }

            public bool FromTrueFalse( bool a_blDefault = false )
            {
                string str = Value;
                if (str == "true")
                {
                    return true;
                }
                else if (str == "false")
                {
                    return false;
                }
                OsLog.WriteMessage( (Name == null ? "null" : Name) + " must be true or false", Level.Info );
                return a_blDefault;
            }

            /// <summary>
            /// Builds a node with three leaves in fixed order: filename, CDATA-wrapped so ToXml
            /// emits it as a CDATA section, then datasize and dataoffset as plain decimal text.
            /// </summary>
            public static Argument CreateDataFile( string a_strArgumentName, 
                                                   string a_strFileName, 
                                                   int    a_iDataSize, 
                                                   int    a_iDataOffset )
            {
                List<Argument> listArguments = new List<Argument>();
                
                listArguments.Add( new Argument( "filename", a_strFileName, true ) );
                listArguments.Add( new Argument( "datasize", a_iDataSize.ToString() ) );
                listArguments.Add( new Argument( "dataoffset", a_iDataOffset.ToString() ) );

                return new Argument( a_strArgumentName, listArguments );
            }

            public static Argument CreateCallback( string   a_strArgumentName, 
                                                   string   a_strCallbackName, 
                                                   IntPtr   a_intptrFunction )
            {
                return CreateCallback( a_strArgumentName, a_strCallbackName, a_intptrFunction, IntPtr.Zero, false );
            }
            
            /// <summary>
            /// Pointers are written as 16 lowercase hex digits with leading zeros, e.g. 0x1A2B
            /// becomes "0000000000001a2b" and IntPtr.Zero sixteen zeros. The monitorbuttonevents
            /// leaf is added only when the flag is set, so when present its value is always "true"
            /// and a false flag is expressed by its absence.
            /// </summary>
            public static Argument CreateCallback( string   a_strArgumentName,
                                                   string   a_strCallbackName,
                                                   IntPtr   a_intptrFunction,
                                                   IntPtr   a_intptrUserArg,
                                                   bool     a_blMonitorButtonEvents )
            {
                List<Argument> listArguments = new List<Argument>();

                listArguments.Add( new Argument( "callbackname",        a_strCallbackName ) );
                listArguments.Add( new Argument( "functionptr",         a_intptrFunction.ToString( "x16" ) ) );
                listArguments.Add( new Argument( "userargumentptr",     a_intptrUserArg.ToString( "x16" ) ) );

                if (a_blMonitorButtonEvents)
                {
                    listArguments.Add( new Argument( "monitorbuttonevents", ToTrueFalse( a_blMonitorButtonEvents ) ) );
                }

                return new Argument( a_strArgumentName, listArguments );
            }

            public static string ToOnOff( bool a_blValue )
            {
                if (a_blValue)
                {
                    return "on";
                }
                return "off";
            }

            public static string ToTrueFalse( bool a_blValue )
            {
                if (a_blValue)
                {
                    return "true";
                }
                return "false";
            }

            public static string ToCDATA( string a_strValue )
            {
                if (string.IsNullOrEmpty( a_strValue ))
                {
                    return "";
                }
                return "<![CDATA[" + a_strValue + "]]>";
            }

            public string Name
            {
                get
                {
                    return m_strName;
                }
                set
                {
                    m_strName = value;
                }
            }

            public string Value
            {
                get
                {
                    return m_strValue;
                }
                set
                {
                    m_strValue = value;
                }
            }

            /// <summary>
            /// Arguments and SubcommandArguments read and write the same field, so setting either
            /// replaces the children seen through both.
            /// </summary>
            public List<Argument> Arguments
            { 
                get
                {
                    return m_listSubArguments;
                }
                set
                {
                    m_listSubArguments = value;
                }
            }
            
            public List<Argument> SubcommandArguments
            {
                get
                {
                    return m_listSubArguments;
                }
                set
                {
                    m_listSubArguments = value;
                }
            }

            public string XmlText
            {
                get
                {
                    return m_strXml;
                }
                set
                {
                    m_strXml = value;
                }
            }
        }


        /// <summary>
        /// Both constructors end with a non-null child list, so a command is always written as an
        /// open/close element pair, never as a leaf, and callers can add to Arguments directly.
        /// </summary>
        public class Command : Argument
        {
            public Command( string a_strName, List<Argument> a_listArguments = null )
                : base( a_strName, a_listArguments )
            {
                Value = "";
                if (Arguments == null)
                {
                    Arguments = new List<Argument>();
                }
            }

            public Command( string a_strName, Argument a_argument )
                : base( a_strName, a_argument )
            {
                Value = "";
                if (Arguments == null)
                {
                    Arguments = new List<Argument>();
                }
            }
        }

        /// <summary>
        /// A default-built task has TaskId and ReplyId of 0, no command list and ReplyStatus Fail.
        /// </summary>
        public OsXmlTask()
        { }

        /// <summary>
        /// A null command leaves Commands null rather than an empty list; ToXml then writes a task
        /// with no commands.
        /// </summary>
        public OsXmlTask( Argument a_argumentCommand )
        {
            if (a_argumentCommand != null)
            {
                Commands = new List<Argument>();
                Commands.Add( a_argumentCommand );
            }
        }

        public OsXmlTask( Argument a_argumentCommand, long a_lReplyId )
        {
            if (a_argumentCommand != null)
            {
                Commands = new List<Argument>();
                Commands.Add( a_argumentCommand );
            }
            ReplyId = a_lReplyId;
        }

        /// <summary>
        /// Parameter order matters: here the leading long is the task id, while in the overload
        /// above the long after the command is the reply id. Ids not passed stay 0.
        /// </summary>
        public OsXmlTask( long a_lTaskId, Argument a_argumentCommand )
        {
            TaskId = a_lTaskId;
            if (a_argumentCommand != null)
            {
                Commands = new List<Argument>();
                Commands.Add( a_argumentCommand );
            }
        }

        public OsXmlTask( long a_lTaskId, Argument a_argumentCommand, long a_lReplyId )
        {
            TaskId = a_lTaskId;
            if (a_argumentCommand != null)
            {
                Commands = new List<Argument>();
                Commands.Add( a_argumentCommand );
            }
            ReplyId = a_lReplyId;
        }


        public Argument FindCommand( string a_strCommandName )
        {
            if(string.IsNullOrEmpty( a_strCommandName ) ||
               Commands == null)
            {
                return null;
            }
            foreach (Argument m in Commands)
            {
                if (a_strCommandName == m.Name)
                {
                    return m;
                }
            }
            return null;
        }
        

        /// <summary>
        /// Replaces the whole state of this task from task XML. Returns true only when the text
        /// parses and its first node carries id and reply attributes that parse as non-negative
        /// 64-bit integers; on any false result both ids are INVALID_TASK_ID, Commands is null and
        /// ReplyStatus is Fail.
        /// </summary>
        public bool FromXml( string a_strXml )
        {
            ReplyId = INVALID_TASK_ID;
            TaskId = INVALID_TASK_ID;
            ReplyStatus = Status.Fail;

            if (Commands != null)
            {
                // Clear empties the old list object in place, so a caller still holding the
                // previous Commands list also sees it emptied.
                Commands.Clear();
                Commands = null;
            }
            if (a_strXml == null)
            {
                OsLog.WriteMessage( "Null argument: a_strXml", Level.Info );
                return false;
            }

            XmlDocument xmldocument;
            XmlNode xmlnodeTask;
            try
            {
                xmldocument = new XmlDocument();
                xmldocument.XmlResolver = null;
                xmldocument.LoadXml( a_strXml );
                // The document's first node is taken as the task element; unlike Argument.FromXml,
                // no declaration is skipped.
                xmlnodeTask = xmldocument.FirstChild;
            }
            catch (Exception exceptionXml)
            {
                OsLog.WriteMessage( "Error parsing task", Level.Info );
                OsLog.WriteMessage( exceptionXml.Message, Level.Info );
                return false;
            }
            try
            {
                // A missing attribute makes the indexer return null and the Value access throw,
                // and malformed or out-of-range numbers make Parse throw; all land in the catch
                // and mark both ids invalid, even if one had parsed.
                TaskId = Int64.Parse( xmlnodeTask.Attributes["id"].Value );
                ReplyId = Int64.Parse( xmlnodeTask.Attributes["reply"].Value );
            }
            catch
            {
                ReplyId = INVALID_TASK_ID;
                TaskId = INVALID_TASK_ID;
            }
            // Negative ids such as "-5" parse but are rejected here, so an accepted task always
            // has ids of 0 or more.
            if (TaskId < 0 || ReplyId < 0)
            {
                OsLog.WriteMessage( "Task is missing or has invalid attributes.", Level.Info );
                ReplyId = INVALID_TASK_ID;
                TaskId = INVALID_TASK_ID;
                return false;
            }
            m_strXml = a_strXml;

            if (xmlnodeTask.FirstChild != null)
            {
                Commands = new List<Argument>();
            }
            //commands
            for (XmlNode xmlnodeCommand = xmlnodeTask.FirstChild;
                 xmlnodeCommand != null;
                 xmlnodeCommand = xmlnodeCommand.NextSibling)
            {
                // Every child node becomes a command whatever its type, and is added before the
                // status lookup below reuses the variable, so the list holds the command itself.
                Argument argCommand = new Argument( xmlnodeCommand );

                Commands.Add( argCommand );
                // With several reportstatus commands, the last one that has a status child wins;
                // with none, ReplyStatus keeps the Fail set at the start.
                if (argCommand.Name == "reportstatus")
                {
                    //search for status arg
                    argCommand = argCommand.FindArgument( "status" );
                    if (argCommand != null)
                    {
                        ReplyStatus = ToStatus( argCommand.Value);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Only Success has an explicit number; each later member takes the next integer in
        /// declaration order (BadValue is 1, Uninstall is 29), so inserting or reordering members
        /// changes the integer of every member after the change.
        /// </summary>
        public enum Status : int
        {
            Success = 0,
            BadValue,
            Busy,
            Cancel,
            CleanGuides,
            CoverOpen,
            CriticalError,
            Disconnected,
            EcdoCustomLearnFail,
            EndOfSheet,
            EndOfOutput,
            Fail,
            ImageprocessingError,
            InvalidState,
            LampsWarmingUp,
            NoFeederFound,
            NoImageReady,
            NoMedia,
            NoMemory,
            NotAvailable,
            NotConfigured,
            NotComplete,
            NotEnoughColor, //adf and imager detected that there was not enough color in the document to make a color document
            NotEnoughPages,
            NotOwner,
            NoWhitePatchFound,
            Multifeed,
            PaperJam,
            Readonly,
            Uninstall
        };

        /// <summary>
        /// Matching is exact and case-sensitive. "lampswarming" maps to LampsWarmingUp, so a wire
        /// string is not always the member name in lowercase. Null, unknown or differently cased
        /// text is logged and gives Fail.
        /// </summary>
        public static Status ToStatus( string a_strStatus )
        {
            switch (a_strStatus)
            {
                case "success":
                    return Status.Success;
                case "badvalue":
                    return Status.BadValue;
                case "busy":
                    return Status.Busy;
                case "cancel":
                    return Status.Cancel;
                case "cleanguides":
                    return  Status.CleanGuides;
                case "coveropen":
                    return Status.CoverOpen;
                case "criticalerror":
                    return Status.CriticalError;
                case "disconnected":
                    return Status.Disconnected;
                case "ecdocustomlearnfail":
                    return Status.EcdoCustomLearnFail;
                case "endofsheet":
                    return Status.EndOfSheet;
                case "endofoutput":
                    return Status.EndOfOutput;
                case "fail":
                    return Status.Fail;
                case "imageprocessingerror":
                    return Status.ImageprocessingError;
                case "invalidstate":
                    return Status.InvalidState;
                case "lampswarming":
                    return Status.LampsWarmingUp;
                case "nofeederfound":
                    return Status.NoFeederFound;
                case "noimageready":
                    return Status.NoImageReady;
                case "nomedia":
                    return Status.NoMedia;
                case "nomemory":
                    return Status.NoMemory;
                case "notavailable":
                    return Status.NotAvailable;
                case "notconfigured":
                    return Status.NotConfigured;
                case "notcomplete":
                    return Status.NotComplete;
                case "notenoughcolor":
                    return Status.NotEnoughColor;
                case "notenoughpages":
                    return Status.NotEnoughPages;
                case "notowner":
                    return Status.NotOwner;
                case "nowhitepatchfound":
                    return Status.NoWhitePatchFound;
                case "multifeed":
                    return Status.Multifeed;
                case "paperjam":
                    return Status.PaperJam;
                case "readonly":
                    return Status.Readonly;
                case "uninstall":
                    return Status.Uninstall;
            }

            OsLog.WriteMessage( "bad status: " + a_strStatus, Level.Info );
            return Status.Fail;
        }

        /// <summary>
        /// Output starts with &lt;task bytes='N' id='...' reply='...'&gt;, then one element per
        /// command with its arguments tab-indented, optionally all inside a wrapper element named
        /// a_strCommandWrap that indents them one tab deeper. Names and values are appended without
        /// escaping, so a ToCDATA value appears as a real CDATA section and any other value must
        /// already be valid element text.
        /// </summary>
        public string ToXml( string a_strCommandWrap = null )
        {
            StringBuilder stringbuilderXml = new StringBuilder( 0x20000 );
            string strTab = "\t";
            stringbuilderXml.Append( "<task " );
            stringbuilderXml.Append( "bytes='" );
            // Remembers where the byte count belongs; it is inserted here once the rest of the
            // text is known.
            long lBytesPosition = stringbuilderXml.Length;
            stringbuilderXml.Append( "' " );
            stringbuilderXml.Append( "id='" );
            // D20 pads to 20 digits, e.g. 42 becomes "00000000000000000042"; a negative id such as
            // INVALID_TASK_ID gets a leading minus sign and is 21 characters.
            stringbuilderXml.Append( TaskId.ToString( "D20" ) );
            stringbuilderXml.Append( "' " );
            stringbuilderXml.Append( "reply='" );
            stringbuilderXml.Append( ReplyId.ToString( "D20" ) );
            stringbuilderXml.Append( "'>\n" );

            if (!(string.IsNullOrEmpty( a_strCommandWrap )))
            {
                stringbuilderXml.AppendFormat( "\t<{0}>\n", a_strCommandWrap );
                strTab = "\t\t";
            }

            if (Commands != null)
            {
                foreach (Argument argCommand in Commands)
                {
                    // Only the command's name and children are written; its Value is ignored, and
                    // a command with null or empty Arguments becomes an empty open/close pair.
                    stringbuilderXml.AppendFormat( "{0}<{1}>\n", strTab, argCommand.Name );
                    
                    if (argCommand.Arguments != null)
                    {

                        foreach (Argument argArgument in argCommand.Arguments)
                        {
                            ToXmlArgument( argArgument, stringbuilderXml, strTab );
                        }

                    }

                    stringbuilderXml.AppendFormat( "{0}</{1}>\n", strTab, argCommand.Name );
                }
            }

            if (!(string.IsNullOrEmpty( a_strCommandWrap )))
            {
                stringbuilderXml.AppendFormat( "\t</{0}>\n", a_strCommandWrap );
            }

            stringbuilderXml.Append( "</task>" );

            // Adds 20 for the zero-padded ASCII digits about to be inserted, so the bytes
            // attribute equals the UTF-8 length of the final string. Example: text of 150 bytes
            // without the count gives iSize 170, "00000000000000000170" is inserted, and the
            // returned string is exactly 170 bytes.
            Int64 iSize = Encoding.UTF8.GetByteCount( stringbuilderXml.ToString() ) + 20;

            stringbuilderXml.Insert( (int)lBytesPosition, iSize.ToString( "D20" ) );

            return stringbuilderXml.ToString();
        }

        /// <summary>
        /// Writes one argument one tab deeper than a_strTab, recursing for inner nodes. Example:
        /// under a command at "\t", its arguments start with "\t\t" and their children with
        /// "\t\t\t".
        /// </summary>
        private void ToXmlArgument( Argument a_argument,
                                    StringBuilder a_stringbuilder,
                                    string a_strTab )
        {
            if (a_argument.Arguments != null)
            {
                a_stringbuilder.AppendFormat( "{0}\t<{1}>\n", a_strTab, a_argument.Name );
                foreach (Argument argSubArgument in a_argument.Arguments)
                {
                    ToXmlArgument( argSubArgument, a_stringbuilder, a_strTab + "\t" );
                }
                a_stringbuilder.AppendFormat( "{0}\t</{1}>\n", a_strTab, a_argument.Name ); 
            }
            else
            {
                // A leaf is written on one line, so an empty value gives <name></name>.
                a_stringbuilder.AppendFormat( "{0}\t<{1}>{2}</{1}>\n", a_strTab, a_argument.Name, a_argument.Value );
            }
        }

        /// <summary>
        /// Marks an id that is missing or was rejected; FromXml sets both ids to it whenever
        /// parsing fails.
        /// </summary>
        public static Int64 INVALID_TASK_ID
        {
            get
            {
                return s_INVALID_ID;
            }
        }

        public Int64 TaskId
        {
            get
            {
                return m_lTaskId;
            }
            set
            {
                m_lTaskId = value;
            }
        }

        public Int64 ReplyId
        {
            get
            {
                return m_lReplyId;
            }
            set
            {
                m_lReplyId = value;
            }
        }

        public List<Argument> Commands
        {
            get
            {
                return m_listCommands;
            }
            set
            {
                m_listCommands = value;
            }
        }

        /// <summary>
        /// Stays Fail unless FromXml reads a reportstatus command with a status child, or a caller
        /// sets it.
        /// </summary>
        public Status ReplyStatus
        {
            get
            {
                return m_statusReply;
            }
            set
            {
                m_statusReply = value;
            }
        }

        private const Int64 s_INVALID_ID = -1;
        private const string s_strDPI = "_dpi";

        private Int64 m_lTaskId;
        private Int64 m_lReplyId;
        private List<Argument> m_listCommands;
        private string m_strXml;
        private Status m_statusReply = Status.Fail;
    }//end class OsXmlTask
}//end namespace Velneto.LorsaTix.OS.Xml
