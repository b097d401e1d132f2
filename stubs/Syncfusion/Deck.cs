// Part of the Syncfusion stand-in (Presentation): a PPTX deck read with OpenXml, and drawn as PDF pages.
using DocumentFormat.OpenXml.Packaging;
using Syncfusion.Pdf;
using A = DocumentFormat.OpenXml.Drawing;
using X = DocumentFormat.OpenXml.Presentation;

namespace Syncfusion.Presentation;

internal sealed class Deck : IPresentation
{
    const double EmuPerPoint = 12700;
    readonly List<DeckSlide> _slides = [];
    readonly Lazy<byte[]> _pdf;
    double _width = 960, _height = 540;

    Deck() => _pdf = new(Render);

    public IReadOnlyList<ISlide> Slides => _slides;
    public PresentationRenderer.PresentationRenderer? PresentationRenderer { get; set; }

    /// <summary>The deck drawn once: one page a slide.</summary>
    public byte[] Pdf => _pdf.Value;

    public void Dispose() { }

    public static Deck Read(Stream stream)
    {
        using var document = PresentationDocument.Open(stream, false);
        var part = document.PresentationPart ?? throw new InvalidDataException("not a presentation");
        var deck = new Deck();
        if (part.Presentation?.SlideSize is { } size)
            (deck._width, deck._height) = ((size.Cx?.Value ?? 12192000) / EmuPerPoint, (size.Cy?.Value ?? 6858000) / EmuPerPoint);
        foreach (var id in part.Presentation?.SlideIdList?.Elements<X.SlideId>() ?? [])
        {
            var slide = (SlidePart)part.GetPartById(id.RelationshipId!);
            var shapes = slide.Slide?.Descendants<X.Shape>().Select(shape => Shape(shape, slide, deck._width)).ToList() ?? [];
            var notes = slide.NotesSlidePart?.NotesSlide?.Descendants<X.Shape>()
                .Where(shape => Placeholder(shape)?.Type?.Value == X.PlaceholderValues.Body && shape.TextBody is not null)
                .Select(shape => new TextBody(Text(shape.TextBody!))).FirstOrDefault();
            deck._slides.Add(new DeckSlide(deck, deck._slides.Count, shapes, notes is null ? null : new NotesSlide(notes)));
        }
        return deck;
    }

    static DeckShape Shape(X.Shape shape, SlidePart slide, double slideWidth)
    {
        var type = Placeholder(shape)?.Type?.Value;
        bool title = type == X.PlaceholderValues.Title || type == X.PlaceholderValues.CenteredTitle;
        var place = Place(shape, slide);
        var size = shape.TextBody?.Descendants<A.RunProperties>().FirstOrDefault(r => r.FontSize is not null)?.FontSize!.Value / 100.0;
        return new DeckShape(shape.TextBody is null ? null : new TextBody(Text(shape.TextBody)),
            (place?.Offset?.Y?.Value ?? 0) / EmuPerPoint, (place?.Offset?.X?.Value ?? 0) / EmuPerPoint,
            place?.Extents?.Cx?.Value / EmuPerPoint ?? slideWidth, size ?? (title ? 32 : 18), title);
    }

    /// <summary>A placeholder without a place of its own takes its layout's, else its master's.</summary>
    static A.Transform2D? Place(X.Shape shape, SlidePart slide)
    {
        if (shape.ShapeProperties?.Transform2D is { } own) return own;
        if (Placeholder(shape) is not { } placeholder) return null;
        var layout = slide.SlideLayoutPart;
        var inherited = (layout?.SlideLayout?.Descendants<X.Shape>() ?? []).Concat(layout?.SlideMasterPart?.SlideMaster?.Descendants<X.Shape>() ?? []);
        return inherited.Where(other => other.ShapeProperties?.Transform2D is not null && Placeholder(other) is { } theirs
                && (placeholder.Index is not null && theirs.Index?.Value == placeholder.Index.Value
                    || (theirs.Type?.Value ?? X.PlaceholderValues.Object) == (placeholder.Type?.Value ?? X.PlaceholderValues.Object)))
            .Select(other => other.ShapeProperties!.Transform2D).FirstOrDefault();
    }

    static X.PlaceholderShape? Placeholder(X.Shape shape) =>
        shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape;

    /// <summary>Paragraphs joined by '\n'; a line break within one is '\v'.</summary>
    static string Text(X.TextBody body) => string.Join("\n", body.Elements<A.Paragraph>().Select(p => string.Concat(p.Elements().Select(e => e switch
    {
        A.Run run => run.Text?.Text,
        A.Field field => field.Text?.Text,
        A.Break => "\v",
        _ => "",
    }))));

    byte[] Render()
    {
        var layout = new PdfLayout();
        foreach (var slide in _slides)
        {
            layout.NewPage(_width, _height);
            foreach (var shape in slide.Items.Where(s => !string.IsNullOrWhiteSpace(s.TextBody?.Text)))
                layout.At(shape.TextBody!.Text, shape.FontSize, shape.Title, shape.Left, shape.Top, shape.Width);
        }
        using var pdf = layout.Finish();
        using var bytes = new MemoryStream();
        pdf.Save(bytes);
        return bytes.ToArray();
    }
}
