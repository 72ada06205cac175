using PmsCollector.Core;
using PmsCollector.Core.Recipes;
using PmsCollector.Editions;
using Xunit;

namespace PmsCollector.Tests;

/// <summary>
/// The field edition, which the tests reference: the corpus and terminal page it carries inside
/// Pia.exe, read back as the program reads them.
/// </summary>
public sealed class FieldEditionTests
{
    [Fact]
    public void EmbeddedCorpusLoadsAsTheDiskOneDoes()
    {
        var embedded = Edition.CreateRecipeSource("no such folder");
        var disk = RecipeTests.Shipped();

        Assert.IsType<EmbeddedRecipeSource>(embedded);
        Assert.Equal(disk.CorpusHash(), embedded.CorpusHash());
        var pack = Assert.Single(RecipeSet.ListPacks(embedded));
        var profile = Assert.Single(RecipeSet.LoadProfiles(embedded)).Name;
        var fromEmbedded = RecipeSet.LoadFor(embedded, pack.Width, pack.Height, profile, null);
        var fromDisk = RecipeSet.LoadFor(disk, pack.Width, pack.Height, profile, null);
        Assert.NotNull(fromEmbedded);
        Assert.Equal(fromDisk!.Reports.Select(r => r.Key), fromEmbedded.Reports.Select(r => r.Key));
        var (onDisk, inside) = (fromDisk.Resolve("neutralFocus"), fromEmbedded.Resolve("neutralFocus"));
        Assert.Equal((onDisk.X, onDisk.Y), (inside.X, inside.Y));
    }

    [Fact]
    public void TerminalPageIsWrittenOnceAndAgainOnlyWhenItChanged()
    {
        var directory = EmbeddedUi.Resolve("no such folder");
        var index = Path.Combine(directory, "index.html");

        Assert.Equal(CollectorPaths.TerminalUi, directory);
        Assert.Contains("chrome.webview", File.ReadAllText(index) + File.ReadAllText(Path.Combine(directory, "terminal.js")));

        // The stamp still matches the embedded set, so a second start leaves the files alone.
        File.WriteAllText(index, "edited");
        EmbeddedUi.Resolve("no such folder");
        Assert.Equal("edited", File.ReadAllText(index));

        // A stamp from another build means the set changed: everything is written again.
        File.WriteAllText(Path.Combine(directory, ".stamp"), "another build");
        EmbeddedUi.Resolve("no such folder");
        Assert.NotEqual("edited", File.ReadAllText(index));
    }
}
