namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
	/// <summary>
	/// User settings for C and C++ projects. None is read yet.
	/// </summary>
	public interface IVisualStudioCppUserSettings
	{
	}
}
