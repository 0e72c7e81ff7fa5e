/*
 * Message naming a configuration and a build kind; Validate turns the raw buildType text into the
 * BuildType enum and rejects anything else.
 */
namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages
{
    public class BuildMessage : IRhapsodyMessage
    {
        const string FIELD_CONFIG_GUID = "rhpConfigGUID";
        const string FIELD_BUILD_TYPE = "buildType";

        const string BUILD_TYPE_CLEAN = "CLEAN";
        const string BUILD_TYPE_FULL = "FULL";
        const string BUILD_TYPE_INCREMENTAL = "INCREMENTAL";

        [MessageField(FIELD_CONFIG_GUID)]
        public readonly string ConfigGUID;

        [MessageField(FIELD_BUILD_TYPE)]
        readonly string BuildTypeRaw = string.Empty;

        /// <summary>
        /// Has no meaningful value until Validate runs.
        /// </summary>
        public RhapsodyBuildType BuildType
        {
            get;
            private set;
        }

        bool IRhapsodyMessage.Validate() 
        {
            // Matching is exact and case-sensitive: "FULL" gives Full, but "full" or a raw value
            // left empty returns false and leaves BuildType at its default, Unknown.
            switch(BuildTypeRaw)
            {
                case BUILD_TYPE_CLEAN:
                    BuildType = RhapsodyBuildType.Clean;
                    break;
                case BUILD_TYPE_FULL:
                    BuildType = RhapsodyBuildType.Full;
                    break;
                case BUILD_TYPE_INCREMENTAL:
                    BuildType = RhapsodyBuildType.Incremental;
                    break;
                default:
                    return false;
            }

            return true; 
        }
    }
}
