using System.IO;

/// <summary>Model files for the Rhapsody stand-in.</summary>
public static class Models
{
    public const string Demo = @"project Demo language=C++ guid=p1
component App type=executable guid=c1
configuration Debug guid=g1
class Motor guid=k1
";

    /// <summary>Writes the model into a new folder and returns its path.</summary>
    public static string Write()
    {
        string folder = Path.Combine(Path.GetTempPath(), "rhapsody-" + Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "Demo.rpy");
        File.WriteAllText(file, Demo);
        return file;
    }
}
