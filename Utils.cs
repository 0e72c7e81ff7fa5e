/*
 * Extension helpers shared by the tasks. They cover turning names into Rhapsody-safe identifiers
 * and finding the Rhapsody instance behind a project or document through its connected
 * configuration GUID. They also include null- and empty-tolerant string and array checks, guard
 * methods that throw on null or empty arguments, and two-way mapping between Rhapsody and Visual
 * Studio language enums. The multibyte check scans files until the first one with a multibyte byte
 * order mark. The user, or silent mode, then decides whether the files are converted to ANSI
 * before export, and any refusal sets the error "Export cancelled".
 */
using EnvDTE;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace IBM.Rhapsody.VisualStudioExtension
{
    static class Utils
    {
        /// <summary>
        /// Matches any single character that is not a word character, meaning not a letter, digit
        /// or underscore.
        /// </summary>
        private readonly static Regex validNameRegex = new Regex(@"[^\w]");

        /// <summary>
        /// Each non-word character becomes one underscore, for example "my-class 1" becomes
        /// "my_class_1". Null passes through as null.
        /// </summary>
        public static string RhapsodyValidName(this string name)
        {
            if (name == null)
                return null;
            return validNameRegex.Replace(name, "_");
        }

        /// <summary>
        /// Returns null for a null project, for a project that is not connected, or when the
        /// connected configuration GUID is empty. Otherwise it returns whatever FindByConfig
        /// returns.
        /// </summary>
        public static IRhapsodyInstance FindByProject(this IRhapsodyFactory rhapsodyFactory, IProject project)
        {
            if (project != null && project.IsConnectedToRhapsody())
            {
                var configGuid = project.GetConnectedConfigGuid();
                if (configGuid.NotEmpty())
                {
                    return rhapsodyFactory.FindByConfig(configGuid);
                }
            }
            return null;
        }
        /// <summary>
        /// A null document yields a null project, so the result is then null as well.
        /// </summary>
        public static IRhapsodyInstance FindByDocument(this IRhapsodyFactory rhapsodyFactory, IDocument document)
        {
            return FindByProject(rhapsodyFactory, document?.Project);
        }
        /// <summary>
        /// Never empty: C and C++ projects give C++ then C, C# gives CSharp, anything else gives
        /// Unknown.
        /// </summary>
        public static RhapsodyLanguage[] RhapsodyLangs(this IProject project)
        {
            // Capacity 2 fits the largest case, the C/C++ one.
            var langList = new List<RhapsodyLanguage>(2);

            if (project.IsCOrCppProject())
            {
                langList.Add(RhapsodyLanguage.Cpp);
                langList.Add(RhapsodyLanguage.C);
            }
            else if (project.IsCSharpProject())
                langList.Add(RhapsodyLanguage.CSharp);
            else
                langList.Add(RhapsodyLanguage.Unknown);

            return langList.ToArray();
        }

        public static bool NotEmpty(this string s)
        {
            return !String.IsNullOrEmpty(s);
        }

        /// <summary>
        /// Uses String.Compare with ignoreCase set, so two nulls compare equal, while null and
        /// empty do not.
        /// </summary>
        public static bool CompareCaseInsensitive(this string s, string other)
        {
            return String.Compare(s, other, true) == 0;
        }
        public static bool NotEmpty<T>(this T[] s)
        {
            return s != null && s.Length > 0;
        }
        public static bool NotWhitespace(this string s)
        {
            return !String.IsNullOrWhiteSpace(s);
        }
        public static bool IsEmpty(this string s)
        {
            return String.IsNullOrEmpty(s);
        }
        /// <summary>
        /// Example: "".IfEmpty("x") and a null string both give "x", while "a".IfEmpty("x") gives
        /// "a".
        /// </summary>
        public static string IfEmpty(this string s, string other)
        {
            return String.IsNullOrEmpty(s) ? other : s;
        }

        public static string ThrowIfEmpty(this string s, string argumentName, string className)
        {
            if (String.IsNullOrEmpty(s))
                throw new ArgumentException(argumentName, className);

            return s;
        }

        /// <summary>
        /// Returns the argument unchanged, so a constructor can check and assign a field in one
        /// expression.
        /// </summary>
        public static T ThrowIfNull<T>(this T s, string argumentName, string className)
            where T : class
        {
            if (s == null)
                throw new ArgumentNullException(argumentName, className);

            return s;
        }

        /// <summary>
        /// Stops at the first multibyte file and reports it. When none is found, unicodeFile is
        /// empty and encoding holds whatever the last file checked produced, which is null if that
        /// file was missing.
        /// </summary>
        public static bool HasMultibyte(IEnumerable<string> files, out string unicodeFile, out Encoding encoding)
        {
            unicodeFile = string.Empty;
            encoding = null;
            foreach (var file in files)
            {
                if (ExtensionUtils.IsMultibyte(file, out encoding))
                {
                    unicodeFile = file;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns true when no file is multibyte, or when conversion to ANSI is accepted and
        /// ShowConvertToAnsi succeeds. A refused prompt or a failed conversion returns false with
        /// the error "Export cancelled". In silent mode the prompt is skipped and conversion is
        /// attempted directly, with the silent flag passed on.
        /// </summary>
        internal static bool ValidateMultibyte(IVisualStudioManager visualStudio, VisualStudioProjectFiles[] files, out string error, bool silentMode)
        {
            error = string.Empty;
            Encoding encoding;
            string unicodeFile;
            // All projects' file lists are flattened into one sequence, so the first multibyte
            // file in any project triggers the prompt.
            if (Utils.HasMultibyte(files.SelectMany(x => x.Files), out unicodeFile, out encoding))
            {
                if (silentMode || visualStudio.ShowOkCancel($"The source file '{System.IO.Path.GetFileName(unicodeFile)}' has multibyte encoding {encoding.EncodingName}, that is not support by Rhapsody. Would you like to convert the exported files to ANSI ecnoding?"))
                {
                    if (!visualStudio.ShowConvertToAnsi(files, silentMode))
                    {
                        error = "Export cancelled";
                        return false;
                    }
                }
                else
                {
                    error = "Export cancelled";
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// One-to-one mapping. The throw is reached only for values outside the named members, such
        /// as an integer cast to the enum.
        /// </summary>
        internal static VsRhapsodyLangauge ToVisualStudio(this RhapsodyLanguage language)
        {
            switch (language)
            {
                case RhapsodyLanguage.CSharp:
                    return VsRhapsodyLangauge.CSharp;
                case RhapsodyLanguage.C:
                    return VsRhapsodyLangauge.C;
                case RhapsodyLanguage.Cpp:
                    return VsRhapsodyLangauge.Cpp;
                case RhapsodyLanguage.Java:
                    return VsRhapsodyLangauge.Java;
                case RhapsodyLanguage.Ada:
                    return VsRhapsodyLangauge.Ada;
                case RhapsodyLanguage.Unknown:
                    return VsRhapsodyLangauge.Unknown;
                default:
                    throw new InvalidCastException("Unknown language :" + language.ToString());
            }
        }
        /// <summary>
        /// Inverse of ToVisualStudio, with the same rule for values outside the named members.
        /// </summary>
        internal static RhapsodyLanguage ToRhapsody(this VsRhapsodyLangauge language)
        {
            switch (language)
            {
                case VsRhapsodyLangauge.CSharp:
                    return RhapsodyLanguage.CSharp;
                case VsRhapsodyLangauge.C:
                    return RhapsodyLanguage.C;
                case VsRhapsodyLangauge.Cpp:
                    return RhapsodyLanguage.Cpp;
                case VsRhapsodyLangauge.Java:
                    return RhapsodyLanguage.Java;
                case VsRhapsodyLangauge.Ada:
                    return RhapsodyLanguage.Ada;
                case VsRhapsodyLangauge.Unknown:
                    return RhapsodyLanguage.Unknown;
                default:
                    throw new InvalidCastException("Unknown language :" + language.ToString());
            }
        }
    }

}
