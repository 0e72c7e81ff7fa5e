namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    /// <summary>
    /// A snapshot of one configuration of a running instance.
    /// </summary>
    internal class RhapsodyConfiguration : IRhapsodyConfiguration
    {
        public string Guid { get; }
        public string Name { get; }
        public string FullName { get; }
        public string ComponentName { get; }
        public string ComponentGuid { get; }
        public string ProjectName { get; }
        /// <summary>
        /// createConfiguration fills this with the owning instance's Id, so a snapshot can be tied
        /// back to the instance that produced it.
        /// </summary>
        public string RhapsodyId { get; }
        public RhapsodyLanguage Language { get; }
        public bool Rhapsody64Bit { get; }

        /// <summary>
        /// The values are stored as given, with no checks. Later changes in the model do not reach
        /// an existing snapshot.
        /// </summary>
        public RhapsodyConfiguration(string guid, string name, string fullName, string componentName, string componentGuid,
            string projectName, string rhapsodyId, RhapsodyLanguage language, bool rhapsody64Bit)
        {
            Guid = guid;
            Name = name;
            FullName = fullName;
            ComponentName = componentName;
            ComponentGuid = componentGuid;
            ProjectName = projectName;
            RhapsodyId = rhapsodyId;
            Language = language;
            Rhapsody64Bit = rhapsody64Bit;
        }
    }
}
