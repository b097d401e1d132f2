using Wheel.Core;
using Wheel.UI;
using Wheel.Wheels;

namespace Wheel.Tests;

/// <summary>The wheels' contents for what is dragged, built as App builds them.</summary>
public class WheelMenusTests
{
    readonly string _folder = TestProfile.NewFolder();
    readonly WheelMenus _menus;

    public WheelMenusTests()
    {
        var settings = new AppSettings();
        // Only running an item shows a toast, so the palette is never asked for.
        _menus = new WheelMenus(() => settings, () => throw new InvalidOperationException("no palette in tests"));
    }

    string MakeFile(string name)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, []);
        return path;
    }

    [Fact]
    public void APictureGetsEveryConversionButItsOwnFormat()
    {
        var menu = _menus.For(WheelKind.Convert, [MakeFile("photo.jpeg")]);
        Assert.Equal(["PNG", "WEBP", "PDF", "GIF", "TIFF", "BMP", "ICO"], menu.Items.Select(i => i.Label));
        Assert.Equal("→ photo.png", menu.Items[0].Hint);

        // Mixed formats hide nothing, and a batch to PDF becomes one document.
        var batch = _menus.For(WheelKind.Convert, [MakeFile("a.png"), MakeFile("b.jpg")]);
        Assert.Equal(8, batch.Items.Count);
        Assert.Equal("→ one PDF, 2 pages", batch.Items.Single(i => i.Label == "PDF").Hint);
    }

    [Fact]
    public void AFolderGetsTheToolsNote()
    {
        var menu = _menus.For(WheelKind.Tools, [TestProfile.NewFolder()]);
        Assert.Empty(menu.Items);
        Assert.Equal("Tools work on files, not folders.", menu.EmptyMessage);
    }

    [Fact]
    public void AWheelWithNothingToOfferFallsBackWithAShortNote()
    {
        var (kind, menu) = _menus.Resolve(WheelKind.Tools, [MakeFile("notes.txt")]);
        Assert.Equal(WheelKind.Convert, kind);
        Assert.Equal("No tools for TXT yet", menu.Note);
        Assert.NotEmpty(menu.Items);

        // A wheel that has something is shown as asked, with no note.
        var (asked, actions) = _menus.Resolve(WheelKind.Actions, [MakeFile("notes.txt")]);
        Assert.Equal(WheelKind.Actions, asked);
        Assert.Null(actions.Note);
    }

    [Fact]
    public void RecordingsGetTheirToolsWhenFFmpegIsBesideTheProgram()
    {
        Assert.Equal(["TRIM", "COMPRESS", "SPEED", "ADD BG"],
            _menus.For(WheelKind.Tools, [MakeFile("clip.mp4")]).Items.Select(i => i.Label));
        Assert.Equal(["COMPRESS", "SPEED", "ADD BG", "JOIN"],
            _menus.For(WheelKind.Tools, [MakeFile("a.mov"), MakeFile("b.mkv")]).Items.Select(i => i.Label));
        Assert.Equal(["TRIM", "NORMALIZE"],
            _menus.For(WheelKind.Tools, [MakeFile("song.mp3")]).Items.Select(i => i.Label));
    }
}
