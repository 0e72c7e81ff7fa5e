/*
 * Message pointing at a file and optionally a line; Validate parses the line number when one is
 * present.
 */
using System;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages
{
    public class LocateMessage : IRhapsodyMessage
    {
        const string FIELD_FILE_PATH = "filePath";
        const string FIELD_LINE_NUMBER = "lineNumber";

        [MessageField(FIELD_FILE_PATH)]
        public readonly string FilePath;

        [MessageField(FIELD_LINE_NUMBER, Optional = true)]
        readonly string LineNumberRaw = string.Empty;

        /// <summary>
        /// -1 means no line. It stays -1 when the number is missing, empty or not an integer such
        /// as "12a"; "42" gives 42. Validate accepts the message either way.
        /// </summary>
        public int LineNumber
        {
            get;
            private set;
        } = -1;

        bool IRhapsodyMessage.Validate()
        {
            int number;
            if (LineNumberRaw.NotEmpty() && Int32.TryParse(LineNumberRaw, out number))
                LineNumber = number;
            return true;
        }
    }
}
