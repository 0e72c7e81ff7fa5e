/*
 * xUnit facts that pin the version rules: how version text and iFix suffixes parse and print,
 * which builds count as supported, and how running-object display names split into version,
 * process ID and bitness. Each fact builds values directly and compares them with Assert.
 */
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using Xunit;

/// <summary>
/// The version rules that decide which Rhapsody instances the extension works with.
/// </summary>
public class VersionTests
{
    [Fact]
    public void VersionAndIFixAreParsed()
    {
        // The lowercase "ifix3" suffix is accepted and becomes the fifth component, 3, which
        // ToString prints back as "iFix3".
        Assert.True(RhapsodyVersion.TryParse("9.0.1.2", "ifix3", out RhapsodyVersion version));
        Assert.Equal(new RhapsodyVersion(9, 0, 1, 2, 3), version);
        Assert.Equal("9.0.1.2 iFix3", version.ToString());
        Assert.Equal("9", new RhapsodyVersion(9).ToString());

        // Rejected: a suffix other than ifix, five dotted parts, or a non-numeric part.
        Assert.False(RhapsodyVersion.TryParse("9.0.1", "patch3", out _));
        Assert.False(RhapsodyVersion.TryParse("9.0.1.2.3", "", out _));
        Assert.False(RhapsodyVersion.TryParse("9.x", "", out _));
    }

    [Fact]
    public void AnyIFixOfTheSameBuildIsSupported()
    {
        var current = new RhapsodyVersion(9, 0, 2, 0, 1);
        // Support ignores the iFix, but ordering does not, so 9.0.2 still compares below its own
        // iFix1.
        Assert.True(new RhapsodyVersion(9, 0, 2).IsSupported(current));
        Assert.False(new RhapsodyVersion(9, 0, 1).IsSupported(current));
        Assert.True(new RhapsodyVersion(9, 0, 2) < current);
    }

    [Fact]
    public void RunningObjectDisplayNamesAreParsed()
    {
        // The version, process ID and optional x64 marker are split out, while Id keeps the whole
        // name.
        Assert.True(RunningRhapsodyInstance.TryParse("RHAPSODY2.9.0.2.0:4711:x64", out RunningRhapsodyInstance x64));
        Assert.Equal(new RhapsodyVersion(9, 0, 2), x64.Version);
        Assert.Equal(4711, x64.ProcessID);
        Assert.True(x64.Is64Bit);
        Assert.Equal("RHAPSODY2.9.0.2.0:4711:x64", x64.Id);

        Assert.True(RunningRhapsodyInstance.TryParse("RHAPSODY2.9.0.2.0:4711", out RunningRhapsodyInstance x86));
        Assert.False(x86.Is64Bit);

        // Fails when the version has one part fewer or the process ID is not a number.
        Assert.False(RunningRhapsodyInstance.TryParse("RHAPSODY2.9.0.2:4711", out _));
        Assert.False(RunningRhapsodyInstance.TryParse("RHAPSODY2.9.0.2.0:pid", out _));
    }
}
