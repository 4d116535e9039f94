// J2-J4 of the start: the plug-in loads, its first Idle shows the toolbars once, and brabeVik shows them again; New closes the tool windows.
using Rhino.Display;
using Xunit;

namespace BrabeVik.Tests;

[Collection("Host")]
public class StartTests
{
    /// <summary>
    /// AssertSixToolbars pairs the i-th ShowToolbar line with the i-th name, so this order must
    /// match the order the macros are printed in.
    /// </summary>
    static readonly string[] Toolbars = { "All", "Architecture", "Geometry", "Dim", "Analyze", "Utility" };

    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own HostSession; the
    /// "Host" collection keeps these tests from running in parallel.
    /// </summary>
    readonly HostSession host = new HostSession();

    static string[] ToolbarMacros(string printed) =>
        HostSession.Lines(printed).Where(l => l.Contains("ShowToolbar")).ToArray();

    static void AssertSixToolbars(string printed)
    {
        var macros = ToolbarMacros(printed);
        // The count must match exactly, so a repeated or seventh ShowToolbar line fails even if
        // all six names appear.
        Assert.Equal(Toolbars.Length, macros.Length);
        for (int i = 0; i < Toolbars.Length; i++)
            Assert.Contains($"\"BrabeVik {Toolbars[i]}\"", macros[i]);
    }

    [Fact]
    public void BrabeVikShowsTheSixToolbarsAndSucceeds()
    {
        string printed = host.Type("brabeVik");
        AssertSixToolbars(printed);
        Assert.EndsWith("brabeVik: Success", HostSession.Lines(printed).Last());
    }

    [Fact]
    public void LoadRunsOnLoadAndTheFirstIdleShowsTheToolbarsOnce()
    {
        AssertSixToolbars(HostSession.LoadTranscript);
        Assert.DoesNotContain("failed to initialize the Shadow display mode", HostSession.LoadTranscript);
        Assert.NotNull(DisplayModeDescription.FindByName("Shadow"));
        // The default of false makes a missing key fail, as an unset flag would.
        Assert.True(BrabeVikPlugIn.Instance.Settings.GetBool("HasShownInitialToolbars", false));
        // After load, more typed input must print no ShowToolbar line; this is the "only once"
        // half of the test.
        Assert.Empty(ToolbarMacros(host.Type("", "")));
    }

    [Fact]
    public void NewClosesTheDocumentAndItsToolWindowsAndStartsAnEmptyOne()
    {
        host.Type("Box 0,0,0 10,10,0 10", "zAssetLibrary", "zSectionManager");
        string printed = host.Type("New", "Window", "Objects");
        Assert.Contains("Window closed: zAssetLibrary", printed);
        Assert.Contains("Window closed: Section Manager", printed);
        Assert.Contains("No window open.", printed);
        // The box drawn before New must be gone, so the new document reports zero objects.
        Assert.Contains("0 object(s)", printed);
    }
}
