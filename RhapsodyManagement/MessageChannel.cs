/*
 * Connects the extension with a running Rhapsody application through an RPExternalIDERegistry
 * channel. Outgoing requests are built as Message records, encoded to delimited text and passed to
 * Send. Incoming text arrives in OnIDETextMessage, is parsed back into a Message, converted by
 * reflection into a typed Messages class and handed to the factory as a deferred action. A second
 * inbound path, OnNotifyMessage, receives named notifications whose arguments come in an
 * RPCollection. Both inbound paths check the shared Mute flag and drop traffic while it is set.
 */
using rhapsody2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    internal partial class MessageChannel : IDisposable
    {
        #region Class Record Message
        /// <summary>
        /// Record of one message: a type name plus string fields. On the wire it is the type, then
        /// keys and values alternately, each followed by MESSAGE_SEPARATOR.
        /// </summary>
        private class Message
        {
            private const string MESSAGE_SEPARATOR = "&#^@";
            /// <summary>
            /// Array form needed by the String.Split overload that takes string separators.
            /// </summary>
            private static string[] MESSAGE_SEPARATORS = new string[] { MESSAGE_SEPARATOR };

            public readonly string MessageType;
            private Dictionary<string, string> Fields = new Dictionary<string, string>();

            public Message(string type)
            {
                this.MessageType = type;
            }

            public bool ContainsKey(string key)
            {
                return Fields.ContainsKey(key);
            }

            /// <summary>
            /// Reading an absent key yields String.Empty instead of throwing, so callers that must
            /// tell absence from an empty value use ContainsKey first.
            /// </summary>
            public string this[string key]
            {
                get
                {
                    if (!Fields.ContainsKey(key))
                        return String.Empty;

                    return Fields[key];
                }
                // Uses Dictionary.Add, so each key can be set only once per message; setting the
                // same key again throws ArgumentException.
                set
                {
                    Fields.Add(key, value);
                }
            }

            /// <summary>
            /// Splits with empty entries kept, takes record 0 as the type and then pairs records 1
            /// and 2, 3 and 4, and so on as key and value. Type T with field a=1 is encoded as T, a
            /// and 1, each followed by the separator, so it splits into four records with an empty
            /// last one; the loop bound Length - 1 stops before it, and any unpaired last record is
            /// ignored the same way.
            /// </summary>
            static public bool TryParse(string data, out Message message)
            {
                message = null;
                string[] records = data.Split(MESSAGE_SEPARATORS, StringSplitOptions.None);
                if (records.Length == 0) return false;
                // A blank type means the data is not a message; parsing fails and message stays
                // null.
                if (String.IsNullOrWhiteSpace(records[0])) return false;

                message = new Message(records[0]);

                // A key repeated in the data makes Dictionary.Add throw instead of returning
                // false.
                for (int i = 1; i < records.Length - 1; i += 2)
                    message.Fields.Add(records[i], records[i + 1]);

                return true;
            }

            /// <summary>
            /// Inverse of TryParse: every record, including the last value, is followed by the
            /// separator, so a message with no fields encodes as the type and one separator.
            /// </summary>
            public string Encode()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(MessageType);
                sb.Append(MESSAGE_SEPARATOR);
                foreach (KeyValuePair<string, string> pair in Fields)
                {
                    sb.Append(pair.Key);
                    sb.Append(MESSAGE_SEPARATOR);
                    sb.Append(pair.Value);
                    sb.Append(MESSAGE_SEPARATOR);
                }
                return sb.ToString();
            }

            /// <summary>
            /// Fills result by reflection: each public or non-public instance field of T marked
            /// with MessageFieldAttribute gets the string value stored under the attribute's Name.
            /// A missing required field is logged and returns false. Missing optional fields keep
            /// whatever value result already had. If every field is satisfied, the answer comes
            /// from result.Validate().
            /// </summary>
            public bool TryToConvert<T>(ref T result, IRhapsodyLogger logger) where T : Messages.IRhapsodyMessage
            {
                FieldInfo[] fields = typeof(T).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                foreach (FieldInfo field in fields)
                {
                    // Only attributes declared directly on the field count (inherit is false), and
                    // fields without the attribute are left untouched.
                    Messages.MessageFieldAttribute attribute = field.GetCustomAttributes(typeof(Messages.MessageFieldAttribute), false).FirstOrDefault() as Messages.MessageFieldAttribute;
                    if (attribute == null) continue;

                    string name = attribute.Name;
                    if (ContainsKey(name))
                        field.SetValue(result, this[name]);
                    else if (!attribute.Optional)
                    {
                        logger.Error(String.Format("Rhapsody message {0} is missing an expected field {1}", this.MessageType, name));
                        return false;
                    }
                }

                return result.Validate();
            }

            /// <summary>
            /// Readable form used in trace and error log lines; type T with field a=1 prints as T
            /// {a:1;}.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(MessageType);
                sb.Append(" {");

                foreach (KeyValuePair<string, string> pair in Fields)
                {
                    sb.Append(pair.Key);
                    sb.Append(':');
                    sb.Append(pair.Value);
                    sb.Append(';');
                }
                sb.Append('}');

                return sb.ToString();
            }
        }
        #endregion //Class Record Message 

        #region Constants

        #region Notification message
        /// <summary>
        /// Notification names handled by OnNotifyMessage. The event constants below are matched
        /// against the argument that NotifyRhapsodyEvent reads from an OnRhapsodyEvent
        /// notification.
        /// </summary>
        private const string SET_DMCA_MODE = "OnSetDMCAMode";
        private const string RHAPSODY_EVENT = "OnRhapsodyEvent";
        private const string RHAPSODY_EVENT_PROJECT_OPENED = "ProjectOpened";
        private const string RHAPSODY_EVENT_PROJECT_CREATED = "ProjectCreated";
        private const string RHAPSODY_EVENT_PROJECT_CLOSED = "ProjectClosed";
        private const string RHAPSODY_EVENT_RHAPSODY_CLOSED = "RhapsodyClosed";
        private const string RHAPSODY_EVENT_ACTIVE_CONFIG_SET = "ActiveConfigSet";
        private const string RHAPSODY_EVENT_ACTIVE_COMPONENT_SET = "ActiveCompSet";
        #endregion //Notification message

        #region Mode values
        /// <summary>
        /// Strings accepted by ParseDmcaMode, each mapped to the RhapsodyDmcaMode member of the
        /// same name.
        /// </summary>
        private const string DMCAMODE_BIDIRECTIONAL = "Bidirectional";
        private const string DMCAMODE_ROUNDTRIP = "RoundTrip";
        private const string DMCAMODE_CODE_GENERATION = "CodeGeneration";
        private const string DMCAMODE_NONE = "None";
        #endregion //Mode values

        #region in-Messages
        /// <summary>
        /// Type names of inbound text messages dispatched in OnIDETextMessage.
        /// </summary>
        private const string MESSAGE_TYPE_CREATE_PROJECT = "CreateProject";
        private const string MESSAGE_TYPE_CONFIG_INFO = "RhpConfigInfo";
        private const string MESSAGE_TYPE_REFRESH = "RefreshIDEProject";
        private const string MESSAGE_TYPE_BUILD = "BuildIDEProject";
        private const string MESSAGE_TYPE_LOCATE = "LocateInIDE";
        private const string MESSAGE_TYPE_EDIT_FILE = "EditFileInIDE";
        private const string MESSAGE_TYPE_SAVE_ALL = "SaveAllInIDE";
        private const string MESSAGE_TYPE_BRING_TO_FRONT = "BringIDEToFront";
        private const string MESSAGE_TYPE_REMOVE_PROJECT = "RemoveProject";
        private const string MESSAGE_TYPE_OPEN_RUN_DIALOG = "OpenRunDialog";
        #endregion //in-Messages

        #region out-Messages
        /// <summary>
        /// Outgoing message types, each with the field keys it carries. The bring-to-front request
        /// uses the same text as the inbound MESSAGE_TYPE_BRING_TO_FRONT.
        /// </summary>
        private const string OUT_MESSAGE_BRING_IDE_TO_FRONT = "BringIDEToFront";
        private const string OUT_MESSAGE_MAKE_CONFIGURATION_ACTIVE = "MakeConfigurationActive";
        private const string OUT_MESSAGE_MAKE_CONFIGURATION_ACTIVE_CONFIG = "rhpConfigGUID";
        private const string OUT_MESSAGE_LOCATE_IN_RHAPSODY = "LocateInRhapsody";
        private const string OUT_MESSAGE_LOCATE_IN_RHAPSODY_FILE = "filePath";
        private const string OUT_MESSAGE_LOCATE_IN_RHAPSODY_LINE = "lineNumber";
        #endregion //out-Messages

        #region Create Project reply message
        /// <summary>
        /// Keys filled by CreateProjectResponse in its reply.
        /// </summary>
        private const string OUT_MESSAGE_CREATE_PROJECT_REPLY = "CreateProjectReply";
        private const string OUT_MESSAGE_CREATE_PROJECT_REPLY_PROJECT_PATH = "ideProjectPath";
        private const string OUT_MESSAGE_CREATE_PROJECT_REPLY_WORKSPACE = "ideWorkspace";
        private const string OUT_MESSAGE_CREATE_PROJECT_REPLY_PROJECT_NAME = "ideProject";
        private const string OUT_MESSAGE_CREATE_PROJECT_REPLY_IDE = "ide";
        private const string OUT_MESSAGE_CREATE_PROJECT_REPLY_PROJECT_TYPE = "ideProjectType";
        private const string OUT_MESSAGE_CREATE_PROJECT_REPLY_COMPONENT_ID = "rhpComponentID";
        private const string OUT_MESSAGE_CREATE_PROJECT_REPLY_CONFIGURATION_ID = "rhpConfigurationID";
        #endregion //Create Project reply message

        #region General command message
        /// <summary>
        /// A CommandDataMessage carries a command field; OnIDETextMessage acts only on the command
        /// VisualStudioCommand.
        /// </summary>
        private const string MESSAGE_TYPE_COMMAND_DATA_MESSAGE = "CommandDataMessage";
        private const string MESSAGE_TYPE_COMMAND_DATA_MESSAGE_COMMAND = "command";
        #endregion //General command message

        #region Specific commands recived within general commad message
        private const string COMMAND_EXPORT_PROJECT = "VsExportProject";
        #endregion //Specific commands recived within general commad message

        /// <summary>
        /// Type and key used by GenerateFile.
        /// </summary>
        private const string OUT_MESSAGE_GENERATE_FILE_TO_IDE = "GenerateFileToIDE";
        private const string OUT_MESSAGE_GENERATE_FILE_TO_IDE_FILE_PATH = "filePath";
        
        #endregion //Constants

        #region Members

        /// <summary>
        /// Passed as the first argument to every factory Invoke call made for traffic on this
        /// channel.
        /// </summary>
        private readonly RhapsodyInstance instance;
        /// <summary>
        /// Outgoing transport; while it is null, Send drops messages without logging.
        /// </summary>
        private RPExternalIDERegistry channel = null;
        /// <summary>
        /// Receives every inbound message as a deferred action through AddMessage and provides the
        /// Invoke methods those actions call.
        /// </summary>
        private readonly RhapsodyInstanceFactory factory;
        private readonly IRhapsodyLogger logger;

        // internal fields
        internal volatile bool Mute = false;

        #endregion //Members

        #region Public Members
        public void BringRhapsodyToFront()
        {
            Send(new Message(OUT_MESSAGE_BRING_IDE_TO_FRONT));
        }

        /// <summary>
        /// The line number travels as text produced by int.ToString().
        /// </summary>
        public void LocateInRhapsody(string file, int line)
        {
            Message message = new Message(OUT_MESSAGE_LOCATE_IN_RHAPSODY);
            message[OUT_MESSAGE_LOCATE_IN_RHAPSODY_FILE] = file;
            message[OUT_MESSAGE_LOCATE_IN_RHAPSODY_LINE] = line.ToString();
            Send(message);
        }

        /// <summary>
        /// Asks Rhapsody to activate the configuration identified by Guid, sent under the
        /// rhpConfigGUID key.
        /// </summary>
        public void MakeConfigurationActive(string Guid)
        {
            Message message = new Message(OUT_MESSAGE_MAKE_CONFIGURATION_ACTIVE);
            message[OUT_MESSAGE_MAKE_CONFIGURATION_ACTIVE_CONFIG] = Guid;
            Send(message);
        }

        /// <summary>
        /// Logs the readable form before encoding; SendIDETextMessage takes the encoded data by
        /// ref, which its signature requires.
        /// </summary>
        private void Send(Message message)
        {
            if (null == channel)
                return;

            logger.Trace(String.Format("Sending message to Rhapsody:\n\t{0}", message.ToString()));
            string data = message.Encode();
            channel.SendIDETextMessage(ref data);
        }

        /// <summary>
        /// Entry point for inbound text messages. Parse failures are logged and dropped, and muted
        /// messages are only traced. Otherwise the type selects a Messages class. AddMessage
        /// converts and validates it and, only on success, queues the matching factory Invoke call.
        /// Unknown types are traced and discarded.
        /// </summary>
        private void OnIDETextMessage(string data)
        {
            Message message;
            if (!Message.TryParse(data, out message))
            {
                logger.Error(String.Format("Failed to parse Rhapsody message: {0}.", data));
                return;
            }

            // Mute is checked after parsing so that muted traffic can still be logged in readable
            // form.
            if (Mute)
            {
                logger.Trace(String.Format("Muted message from Rhapsody:\n\t{0}", message.ToString()));
                return;
            }

            logger.Trace(String.Format("Received message from Rhapsody:\n\t{0}", message.ToString()));

            switch (message.MessageType)
            {
                case MESSAGE_TYPE_CREATE_PROJECT:
                    AddMessage<Messages.CreateProjectMessage>(message, x => factory.InvokeCreateProject(this.instance, x)); break;
                case MESSAGE_TYPE_CONFIG_INFO:
                    AddMessage<Messages.ConfigInfoMessage>(message, x => factory.InvokeConfigInfo(this.instance, x)); break;
                case MESSAGE_TYPE_REFRESH:
                    AddMessage<Messages.RefreshMessage>(message, x => factory.InvokeRefresh(this.instance, x)); break;
                case MESSAGE_TYPE_BUILD:
                    AddMessage<Messages.BuildMessage>(message, x => factory.InvokeBuild(this.instance, x)); break;

                case MESSAGE_TYPE_LOCATE:
                    AddMessage<Messages.LocateMessage>(message, x => factory.InvokeLocate(this.instance, x)); break;

                // Edit requests carry the same fields as locate requests and so reuse
                // LocateMessage.
                case MESSAGE_TYPE_EDIT_FILE:
                    AddMessage<Messages.LocateMessage>(message, x => factory.InvokeEdit(this.instance, x)); break;
                case MESSAGE_TYPE_SAVE_ALL:
                    AddMessage<Messages.SaveAllMessage>(message, x => factory.InvokeSaveAll(this.instance, x)); break;

                case MESSAGE_TYPE_BRING_TO_FRONT:
                    AddMessage<Messages.BringToFrontMessage>(message, x => factory.InvokeBringToFront(this.instance, x)); break;

                case MESSAGE_TYPE_REMOVE_PROJECT:
                    AddMessage<Messages.RemoveProjectMessage>(message, x => factory.InvokeRemoveProject(this.instance, x)); break;

                // No fields are read for this type, so it skips conversion and is queued directly.
                case MESSAGE_TYPE_OPEN_RUN_DIALOG:
                    factory.AddMessage(() => factory.InvokeOpenRunDialog(this.instance)); break;
                case MESSAGE_TYPE_COMMAND_DATA_MESSAGE:
                    // The subcommand is handled inside the deferred action, so its argument checks
                    // run when the factory invokes it, not when the message arrives.
                    AddMessage<Messages.CommandDataMessage>(message, x =>
                    {
                        if (x.Command == "VisualStudioCommand")
                            HandleVisualStudioCommand(x);
                        else
                            logger.Trace(String.Format("Discarding command: '{0}'.", x.Command));
                    }); break;
                default:
                    logger.Trace(String.Format("Discarding Rhapsody message: {0}", message.ToString())); break;
            }
        }

        /// <summary>
        /// Dispatches on Data[0] as the subcommand name, with later elements as its arguments. Each
        /// case checks the argument count and, where paths are expected, File.Exists or
        /// Directory.Exists before calling the factory. A failed check is logged as an error and
        /// nothing runs. For example, UpdateDocument needs at least 3 elements: Data[1] is the
        /// project document, Data[2] is the file with the new content, and both must exist.
        /// </summary>
        private void HandleVisualStudioCommand(Messages.CommandDataMessage message)
        {
            if (message.Data.Length == 0)
            {
                logger.Error("Invalid VisualStudioCommand, no arguments provided.");
                return;
            }

            switch (message.Data[0])
            {
                case "SetActiveProject":
                    if (message.Data.Length < 2)
                        logger.Error("'SetActiveProject' command should provide project name as an argument.");
                    else
                        factory.InvokeSetActiveProject(this.instance, message.Data[1]);
                    break;
                case "SetActiveConfiguration":
                    if (message.Data.Length < 2)
                        logger.Error("'SetActiveConfiguration' command should provide configuration full name as an argument.");
                    else
                        factory.InvokeSetActiveConfiguration(this.instance, message.Data[1]);
                    break;
                case "ConnectActiveProject":
                    factory.InvokeConnectActiveProject(this.instance); break;
                case "DisconnectActiveProject":
                    factory.InvokeDisconnectActiveProject(this.instance); break;
                case "ExportActiveProject":
                    factory.InvokeExportActiveProject(this.instance); break;
                case "SynchronizeActiveProject":
                    factory.InvokeSynchronizeActiveProject(this.instance); break;
                case "SetTroubleshootingLogFolder":
                    if (message.Data.Length < 2)
                        logger.Error("'SetTroubleshootingLogFolder' command should provide a path to an existing folder.");
                    else if (!Directory.Exists(message.Data[1]))
                        logger.Error("'SetTroubleshootingLogFolder' command should provide a path to an existing folder.");
                    else
                        factory.InvokeSetTroubleshootingLogFolder(this.instance, message.Data[1]);
                    break;
                case "UpdateDocument":
                    if (message.Data.Length < 3)
                        logger.Error("'UpdateDocument' command should provide a path to a project file and a path to another file containing the new content.");
                    else if (!File.Exists(message.Data[1]))
                        logger.Error(String.Format("'UpdateDocument' command should provide a path to an existing document as the first argument. '{0}'.", message.Data[1]));
                    else if (!File.Exists(message.Data[2]))
                        logger.Error(String.Format("'UpdateDocument' command should provide a path to an existing file as the second argument. '{0}'.", message.Data[2]));
                    else
                        factory.InvokeUpdateDocument(this.instance, message.Data[1], message.Data[2]);
                    break;

                // Subcommand matched by the LocateInRhapsody text. Data[1] is the project name,
                // Data[2] an existing document and Data[3] the line, so four elements are needed.
                // A line such as 12a fails int.TryParse and is logged.
                case OUT_MESSAGE_LOCATE_IN_RHAPSODY:
                    if (message.Data.Length < 4)
                        logger.Error("'LocateInRhapsody' command should provide a project name, path to an existing document and a line number.");
                    else if (!File.Exists(message.Data[2]))
                        logger.Error(String.Format("'LocateInRhapsody' command should provide a path to an existing document as a second argument. '{0}'.", message.Data[2]));
                    else 
                    {
                        int line;
                        if (int.TryParse(message.Data[3], out line))
                            factory.InvokeLocateInRhapsody(this.instance, message.Data[1], message.Data[2], line);
                        else
                            logger.Error("'LocateInRhapsody' command should provide a line number as a third argument.");
                    }
                    break;
                case "CloseVisualStudio":
                    if (message.Data.Length < 2)
                        logger.Error("'CloseVisualStudio' command should provide a path to a solution file.");
                    else if (!File.Exists(message.Data[1]))
                        logger.Error(String.Format("'CloseVisualStudio' command should provide a path to an opened visual studio solution file as the first argument. '{0}'.", message.Data[1]));
                    else
                        factory.InvokeCloseVisualStudio(this.instance, message.Data[1]);
                    break;
                default:
                    logger.Error(String.Format("Invalid VisualStudioCommand, unexpected subcommand '{0}'.", message.Data[0])); break;
            }
        }

        /// <summary>
        /// Creates a fresh T and fills and validates it through TryToConvert. Only on success is
        /// action queued with the converted value; otherwise nothing is queued and the message is
        /// dropped.
        /// </summary>
        private void AddMessage<T>(Message msg, Action<T> action) where T : Messages.IRhapsodyMessage, new()
        {
            T result = new T();
            if (!msg.TryToConvert(ref result, logger))
                return;

            // The closure captures result, so the deferred action receives the converted instance.
            factory.AddMessage(() => action.Invoke(result));
        }
        #endregion //Public Members

        #region Interface impelemntation
        /// <summary>
        /// Entry point for named notifications. pMessageResult is set to null on every path, so no
        /// result goes back to the caller. Muted or unknown notifications are only traced.
        /// </summary>
        private void OnNotifyMessage(string messageType, RPCollection pMessageInitialization, out RPCollection pMessageResult)
        {
            pMessageResult = null;

            if (Mute)
            {
                logger.Trace(String.Format("Muted message from Rhapsody '{0}'.", messageType));
                return;
            }

            switch (messageType)
            {
                case SET_DMCA_MODE:
                    NotifyDmcaMode(pMessageInitialization); break;
                case RHAPSODY_EVENT:
                    NotifyRhapsodyEvent(pMessageInitialization); break;
                default:
                    logger.Trace(String.Format("Discarded message from Rhapsody '{0}'.", messageType)); break;
            }
        }

        /// <summary>
        /// Maps a mode string to RhapsodyDmcaMode. None is returned both for the literal None and
        /// for any unrecognised value, which is also logged as an error, so the result alone cannot
        /// tell the two apart.
        /// </summary>
        internal static RhapsodyDmcaMode ParseDmcaMode(string modeString, IRhapsodyLogger logger)
        {
            RhapsodyDmcaMode mode = RhapsodyDmcaMode.None;
            switch (modeString)
            {
                case DMCAMODE_BIDIRECTIONAL: mode = RhapsodyDmcaMode.Bidirectional; break;
                case DMCAMODE_ROUNDTRIP: mode = RhapsodyDmcaMode.RoundTrip; break;
                case DMCAMODE_CODE_GENERATION: mode = RhapsodyDmcaMode.CodeGeneration; break;
                case DMCAMODE_NONE: break;
                default: logger.Error(String.Format("Unexpected DMCA mode value '{0}'.", modeString)); break;
            }

            return mode;
        }

        /// <summary>
        /// Reads the mode from arguments.Items at index 1. It rejects a null collection, a zero
        /// count, or a value failing NotEmpty. Parsing and tracing happen at once, while the
        /// assignment to instance.DmcaMode is deferred to the factory.
        /// </summary>
        private void NotifyDmcaMode(RPCollection arguments)
        {
            if (arguments == null || arguments.Count == 0)
            {
                logger.Error(String.Format("Rhapsody COM message '{0}' is missing required arguments.", SET_DMCA_MODE));
                return;
            }

            // A non-string item becomes null through the as cast.
            string modeString = arguments.Items.GetValue(1) as string;
            if (!modeString.NotEmpty())
            {
                logger.Error(String.Format("Rhapsody message '{0}' is missing required arguments.", SET_DMCA_MODE));
                return;
            }

            RhapsodyDmcaMode mode = ParseDmcaMode(modeString, logger);
            logger.Trace(String.Format("Received Rhapsody message '{0}' setting DMCA mode to '{1}'.", SET_DMCA_MODE, mode.ToString()));
            factory.AddMessage(() => instance.DmcaMode = mode);
        }

        /// <summary>
        /// Reads the event name from arguments.Items at index 1 and queues the matching factory
        /// notification. Unknown or non-string names are traced as discarded and return early, so
        /// the Received trace at the end is written only for queued events.
        /// </summary>
        private void NotifyRhapsodyEvent(RPCollection arguments)
        {
            if (arguments == null || arguments.Count == 0)
            {
                logger.Error(String.Format("Rhapsody message '{0}' is missing required arguments.", RHAPSODY_EVENT));
                return;
            }

            string eventType = arguments.Items.GetValue(1) as string;
            switch (eventType)
            {
                case RHAPSODY_EVENT_PROJECT_OPENED:
                    factory.AddMessage(() => factory.InvokeNotifyProjectOpened(instance)); break;
                case RHAPSODY_EVENT_PROJECT_CREATED:
                    factory.AddMessage(() => factory.InvokeNotifyProjectCreated(instance)); break;
                case RHAPSODY_EVENT_PROJECT_CLOSED:
                    factory.AddMessage(() => factory.InvokeNotifyProjectClosed(instance)); break;
                case RHAPSODY_EVENT_RHAPSODY_CLOSED:
                    factory.AddMessage(() => factory.InvokeNotifyRhapsodyClosed(instance)); break;
                case RHAPSODY_EVENT_ACTIVE_CONFIG_SET:
                    factory.AddMessage(() => factory.InvokeNotifyActiveConfigurationChanged(instance)); break;
                case RHAPSODY_EVENT_ACTIVE_COMPONENT_SET:
                    factory.AddMessage(() => factory.InvokeNotifyActiveComponentChanged(instance)); break;
                default:
                    logger.Trace(String.Format("Discarded Rhapsody message '{0}'.'{1}'.", RHAPSODY_EVENT, eventType)); return;
            }

            logger.Trace(String.Format("Received Rhapsody message '{0}'.'{1}'.", RHAPSODY_EVENT, eventType));
        }
        #endregion //Interface impelemntation

        #region Internal methods
        /// <summary>
        /// Builds the CreateProjectReply from response; both ide and ideProjectType are the literal
        /// VisualStudio.
        /// </summary>
        internal void CreateProjectResponse(CreateVisualStudioProjectResponse response)
        {
            Message message = new Message(OUT_MESSAGE_CREATE_PROJECT_REPLY);
            message[OUT_MESSAGE_CREATE_PROJECT_REPLY_PROJECT_PATH] = response.ProjectPath;
            message[OUT_MESSAGE_CREATE_PROJECT_REPLY_WORKSPACE] = response.Workspace;
            message[OUT_MESSAGE_CREATE_PROJECT_REPLY_PROJECT_NAME] = response.ProjectName;
            message[OUT_MESSAGE_CREATE_PROJECT_REPLY_IDE] = "VisualStudio";
            message[OUT_MESSAGE_CREATE_PROJECT_REPLY_PROJECT_TYPE] = "VisualStudio";
            message[OUT_MESSAGE_CREATE_PROJECT_REPLY_COMPONENT_ID] = response.ComponentID;
            message[OUT_MESSAGE_CREATE_PROJECT_REPLY_CONFIGURATION_ID] = response.ConfigurationID;
            Send(message);
        }

        /// <summary>
        /// Sends the generated file path under the filePath key.
        /// </summary>
        internal void GenerateFile(string filePath)
        {
            Message message = new Message(OUT_MESSAGE_GENERATE_FILE_TO_IDE);
            message[OUT_MESSAGE_GENERATE_FILE_TO_IDE_FILE_PATH] = filePath;
            Send(message);
        }
        #endregion //Internal methods

    }
}
