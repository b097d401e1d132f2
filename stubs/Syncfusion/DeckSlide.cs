// Part of the Syncfusion stand-in (Presentation): one slide of a deck.
using System.Collections;

namespace Syncfusion.Presentation;

internal sealed class DeckSlide(Deck deck, int index, List<DeckShape> shapes, INotesSlide? notes) : ISlide
{
    public IEnumerable Shapes => shapes;
    public IReadOnlyList<DeckShape> Items => shapes;
    public INotesSlide? NotesSlide => notes;

    /// <summary>The slide's page of the deck's PDF, drawn by PDFium at 144 dpi (1920 × 1080 for a 16:9 slide).</summary>
    public Stream ConvertToImage(ExportImageFormat format)
    {
        if (deck.PresentationRenderer is null) throw new InvalidOperationException("attach a PresentationRenderer before drawing slides");
        var picture = new MemoryStream();
#pragma warning disable CA1416 // PDFium is served for Windows, Linux and macOS, where the stand-in runs.
        PDFtoImage.Conversion.SavePng(picture, deck.Pdf, index, options: new PDFtoImage.RenderOptions(Dpi: 144));
#pragma warning restore CA1416
        picture.Position = 0;
        return picture;
    }
}
