/*
 * Message carrying a command name and a semicolon-separated data string, which Validate splits
 * into Data.
 */
using System;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages
{
    public class CommandDataMessage : IRhapsodyMessage
    {
        const string FIELD_COMMAND = "command";
        const string FIELD_DATA = "data";

        [MessageField(FIELD_COMMAND)]
        public readonly string Command;

        [MessageField(FIELD_DATA)]
        readonly string data = string.Empty;

        public string[] Data {
            get; private set;
        }

        bool IRhapsodyMessage.Validate()
        {
            // Data is set even when Command is blank; empty data gives one empty element, and
            // "a;b;" gives a, b and an empty string.
            Data = data.Split(';');
            return !string.IsNullOrWhiteSpace(Command);
        }
    }
}
