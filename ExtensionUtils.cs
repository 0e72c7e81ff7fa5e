/*
 * Two small helpers: a string split that drops empty pieces, and a check that reads the start of a
 * file to learn whether its byte order mark names a multibyte encoding.
 */
using EnvDTE;
using EnvDTE80;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using System;
using System.IO;
using System.Text;

namespace IBM.Rhapsody.VisualStudioExtension
{
    public static class ExtensionUtils
    {
        public static string[] SplitNoEmpty(this string text, params char[] separator)
        {
            return text.Split(separator, StringSplitOptions.RemoveEmptyEntries);
        }

        public static bool IsMultibyte(string file, out Encoding encoding)
        {
            encoding = null;
            if (File.Exists(file))
            {
                // The reader reports the detected encoding only after a read, which is why Peek
                // and Read come first. A file without a byte order mark keeps ASCII, which is
                // single-byte, so the result is false. A missing file returns false and leaves
                // encoding null.
                using (var reader = new StreamReader(file, Encoding.ASCII, true))
                {
                    if (reader.Peek() >= 0)
                        reader.Read();
                    encoding = reader.CurrentEncoding;
                    return !reader.CurrentEncoding.IsSingleByte;
                }
            }
            return false;

        }
    }
}
