/*
 * Runs named commands on the running application through its ExecuteCommand call. Arguments travel
 * in a collection created by the same application, and results come back in an output collection.
 * Private executeCommand overloads pack zero to three strings into positions 1, 2 and 3, and all
 * of them funnel into the overload that calls ExecuteCommand. The public methods build on these:
 * configuration conversion, tag setting, dialogs, DMCA mode lookup, generated-file listing and
 * roundtripping.
 */
using rhapsody2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages
{
    class RhapsodyCommands
    {
        const string COMMAND_GET_GENERATED_FILES = "GetGeneratedFiles";

        const string COMMAND_CONVERT_ACTIVE_CONFIG_TO_IDE = "ConvertActiveConfigToIDEConfig";
        const string CONVERT_ACTIVE_CONFIG_TO_IDE_VS = "VisualStudio";

        const string COMMAND_SET_TAG_VALUE = "SetTagValue";

        const string COMMAND_SHOW_TAB_CONFIGURATION = "ShowTabConfiguration";
        const string SHOW_TAB_CONFIGURATION_IDE = "IDE";

        const string COMMAND_ROUNDTRIP = "roundtripFromIDE";
        const string COMMAND_REVERSE_ENGINEERING = "RhpREImport";

        const string COMMAND_GET_DMCA_MODE = "CGDMCA None Get";

        /// <summary>
        /// All three are set once in the constructor, but only app is checked for null.
        /// ConvertActiveConfigToIDE therefore needs a non-null channel, and every method that logs
        /// needs a logger.
        /// </summary>
        readonly IRPApplication app;
        readonly MessageChannel messageChannel;
        readonly IRhapsodyLogger logger;

        public RhapsodyCommands(IRPApplication app, MessageChannel messageChannel, IRhapsodyLogger logger)
        {
            this.app = app.ThrowIfNull("app", "RhapsodyCommands");
            this.messageChannel = messageChannel;
            this.logger = logger;
        }

        public void ConvertActiveConfigToIDE(string projectName, string projectDirectory)
        {
            // Mutes the message channel while the tool converts the configuration, so messages it
            // sends during the conversion go unhandled. Mute is reset even if the command throws.
            messageChannel.Mute = true;
            logger.Trace($"Executing Rhapsody command {COMMAND_CONVERT_ACTIVE_CONFIG_TO_IDE} ({CONVERT_ACTIVE_CONFIG_TO_IDE_VS}, {projectName}, {projectDirectory}).");
            try
            {
                executeCommand(COMMAND_CONVERT_ACTIVE_CONFIG_TO_IDE, CONVERT_ACTIVE_CONFIG_TO_IDE_VS, projectName, projectDirectory);
            }
            finally
            {
                messageChannel.Mute = false;
            }
        }

        public void SetTagValue(string tagName, string value)
        {
            executeCommand(COMMAND_SET_TAG_VALUE, tagName, value);
        }

        public void ShowConfigIDE()
        {
            executeCommand(COMMAND_SHOW_TAB_CONFIGURATION, SHOW_TAB_CONFIGURATION_IDE);
        }

        public void ShowReverseEngineeringDialog()
        {
            executeCommand(COMMAND_REVERSE_ENGINEERING);
        }

        /// <summary>
        /// Sends the query with no argument collection and hands the item at index 1 of the result
        /// to MessageChannel.ParseDmcaMode. A null or empty result gives None without parsing.
        /// </summary>
        public RhapsodyDmcaMode GetDmcaMode()
        {
            RPCollection results = null;
            executeCommand(COMMAND_GET_DMCA_MODE, null, out results);
            if (results!= null && results.Count > 0)
            {
                return MessageChannel.ParseDmcaMode((string)results.Items.GetValue(1), logger);
            }
            else
            {
                return RhapsodyDmcaMode.None;
            }
        }

        /// <summary>
        /// Returns the paths in the order received, keeping duplicates and their original
        /// separators. Entries that NotEmpty rejects are skipped, and a null result gives an empty
        /// array.
        /// </summary>
        public string[] GetGeneratedFiles()
        {
            RPCollection results = null;
            executeCommand(COMMAND_GET_GENERATED_FILES, null, out results);
            if (results != null)
            {
                List<string> list = new List<string>();
                foreach (var item in results.Items)
                {
                    string file = item.ToString();
                    if (file.NotEmpty())
                        list.Add(file);
                }

                return list.ToArray();
            }
            else
            {
                return Array.Empty<string>();
            }
        }

        private void executeCommand(string commandType)
        {
            // The cast selects the RPCollection overload; a bare null would be ambiguous with the
            // string overload.
            executeCommand(commandType, (RPCollection)null);
        }

        private void executeCommand(string commandType, string arg)
        {
            // Arguments are placed by position starting at 1 after setSize, the same way every
            // overload here fills the collection.
            RPCollection args = app.createNewCollection();
            args.setSize(1);
            args.setString(1, ref arg);
            executeCommand(commandType, args);
        }

        private void executeCommand(string commandType, string arg1, string arg2)
        {
            RPCollection args = app.createNewCollection();
            args.setSize(2);
            args.setString(1, ref arg1);
            args.setString(2, ref arg2);
            executeCommand(commandType, args);
        }

        private void executeCommand(string commandType, string arg1, string arg2, string arg3)
        {
            RPCollection args = app.createNewCollection();
            args.setSize(3);
            args.setString(1, ref arg1);
            args.setString(2, ref arg2);
            args.setString(3, ref arg3);
            executeCommand(commandType, args);
        }

        private void executeCommand(string commandType, RPCollection arguments)
        {
            RPCollection results = null;
            executeCommand(commandType, arguments, out results);
        }

        private string executeCommandSingleValue(string commandType)
        {
            RPCollection results = null;
            executeCommand(commandType, null, out results);
            if (results != null && results.Count > 0)
            {
                return (string)results.Items.GetValue(1);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Every command path ends here. No exceptions are caught, so failures of ExecuteCommand
        /// propagate to the caller of the public method.
        /// </summary>
        private void executeCommand(string commandType, RPCollection arguments, out RPCollection results)
        {
            results = app.createNewCollection();
            app.ExecuteCommand(commandType, arguments, out results);
        }

        /// <summary>
        /// Unlike GetGeneratedFiles, this turns forward slashes into backslashes, drops duplicates
        /// compared case-insensitively while keeping the first spelling, and sorts with the default
        /// string comparer. For example, "src/A.cpp" followed by "SRC\a.cpp" yields only
        /// "src\A.cpp".
        /// </summary>
        public string[] GetRhapsodyGeneratedFiles()
        {
            HashSet<string> processedFiles = new HashSet<string>();
            List<string> files = new List<string>();
            RPCollection results = null;
            executeCommand(COMMAND_GET_GENERATED_FILES, null, out results);
            if (results != null)
            {
                // The foreach casts each item to string, so an item that is not a string throws
                // InvalidCastException.
                foreach (string file in results.Items)
                {
                    if (file.NotEmpty())
                    {
                        var normalized = file.Replace("/", "\\");
                        // The lowered copy serves only as the duplicate key; the returned path
                        // keeps its original case.
                        var lower = normalized.ToLower();
                        if (!processedFiles.Contains(lower))
                        {
                            processedFiles.Add(lower);
                            files.Add(normalized);
                        }
                    }
                }
            }

            return files.OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// Sends one command with three string arguments: the configuration Guid, the files joined
        /// by semicolons, and "true" or "false" for newFiles. For example, a.cpp and b.h sent as
        /// new files become "a.cpp;b.h" and "true".
        /// </summary>
        internal void RoundtripFiles(string configGuid, bool newFiles, string[] filesToRoundtrip)
        {
            // Traces the file count and every path, one per line, before the argument collection
            // is built.
            logger.Trace($"Roundtrpping {filesToRoundtrip.Length} " + (newFiles ? "new files" : "existing files") + ":\n" + string.Join("\n", filesToRoundtrip));
            RPCollection args = app.createNewCollection();
            var newFilesStr = newFiles ? "true" : "false";
            var filesStr = string.Join(";", filesToRoundtrip);
            args.setSize(3);
            args.setString(1, ref configGuid);
            args.setString(2, ref filesStr);
            args.setString(3, ref newFilesStr);
            executeCommand(COMMAND_ROUNDTRIP, args);
        }
    }
}
