namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    /// <summary>
    /// Creates the instance factory behind the IRhapsodyFactory interface, so callers never depend
    /// on the concrete RhapsodyInstanceFactory type.
    /// </summary>
    public static class RhapsodyManagerFactory
    {
        public static IRhapsodyFactory Create(IRhapsodyUserSettings userSettings, IRhapsodyLogger logger, RhapsodyVersion currentVersion)
        {
            return new RhapsodyInstanceFactory(userSettings, logger, currentVersion);
        }
    }
}
