/*
 * Message asking for a new project for a given component and configuration, carrying names, ids, a
 * CPU and a language. Validate lowercases the raw language text and maps its accepted spellings to
 * RhapsodyLanguage, rejecting any spelling it does not know.
 */
using System;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages
{
    public class CreateProjectMessage : IRhapsodyMessage
    {
        const string FIELD_PROJECT = "rhpProject";
        const string FIELD_COMPONENT_NAME = "rhpComponent";
        const string FIELD_COMPONENT_ID = "rhpComponentID";
        const string FIELD_CONFIGURATION_NAME = "rhpConfigurationName";
        const string FIELD_CONFIGURATION_ID = "rhpConfigurationID";
        const string FIELD_CPU = "rhpCPU";

        const string FIELD_LANGUAGE = "lang";

        [MessageField(FIELD_PROJECT)]
        public readonly string Project;

        [MessageField(FIELD_COMPONENT_NAME)]
        public readonly string ComponentName;

        [MessageField(FIELD_COMPONENT_ID)]
        public readonly string ComponentID;

        [MessageField(FIELD_CONFIGURATION_NAME)]
        public readonly string ConfigurationName;

        [MessageField(FIELD_CONFIGURATION_ID)]
        public readonly string ConfigurationID;

        [MessageField(FIELD_CPU)]
        public readonly string CPU;

        /// <summary>
        /// If left at its empty default, Validate falls to the default case and rejects the
        /// message.
        /// </summary>
        [MessageField(FIELD_LANGUAGE)]
        readonly string LanguageRaw = string.Empty;

        public RhapsodyLanguage Language
        {
            get;
            private set;
        }

        bool IRhapsodyMessage.Validate()
        {
            // Lowercasing lets "C#", "CSharp" and "CPP" match. "c#" and "csharp" both give CSharp,
            // and "c++" and "cpp" both give Cpp. Anything else, such as "objc", returns false and
            // leaves Language at Unknown.
            switch(LanguageRaw.ToLower())
            {
                case "c#":
                case "csharp":
                    Language = RhapsodyLanguage.CSharp;
                    break;
                case "c++":
                case "cpp":
                    Language = RhapsodyLanguage.Cpp;
                    break;
                case "c":
                    Language = RhapsodyLanguage.C;
                    break;
                case "java":
                    Language = RhapsodyLanguage.Java;
                    break;
                case "ada":
                    Language = RhapsodyLanguage.Ada;
                    break;
                default:
                    return false;
            }

            return true;
        }
    }
}
