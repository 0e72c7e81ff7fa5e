/*
 * Languages; Unknown is the default value and is left in place when CreateProjectMessage cannot
 * map lang.
 */
namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    public enum RhapsodyLanguage
    {
        Unknown,
        C,
        Cpp,
        Java,
        Ada,
        CSharp
    }
}
