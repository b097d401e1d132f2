// Stand-in for Syncfusion.Presentation and its renderer: PowerPoint decks.
using System.Collections;

namespace Syncfusion.Presentation
{
    public enum ExportImageFormat { Png }

    public static class Presentation
    {
        /// <summary>A PPTX deck: its slides in order, each shape's text and place, and the notes.</summary>
        public static IPresentation Open(Stream stream) => Deck.Read(stream);
    }

    public interface IPresentation : IDisposable
    {
        IReadOnlyList<ISlide> Slides { get; }
        global::Syncfusion.PresentationRenderer.PresentationRenderer? PresentationRenderer { get; set; }
    }

    public interface ISlide
    {
        IEnumerable Shapes { get; }
        INotesSlide? NotesSlide { get; }
        Stream ConvertToImage(ExportImageFormat format);
    }

    public interface IShape
    {
        /// <summary>Null for a shape that holds no text.</summary>
        ITextBody? TextBody { get; }
        double Top { get; }
        double Left { get; }
    }

    public interface INotesSlide
    {
        ITextBody? NotesTextBody { get; }
    }

    public interface ITextBody
    {
        string Text { get; }
    }
}

namespace Syncfusion.PresentationRenderer
{
    using Syncfusion.Pdf;
    using Syncfusion.Presentation;

    /// <summary>Attached to a deck before its slides are drawn as pictures.</summary>
    public sealed class PresentationRenderer;

    public static class PresentationToPdfConverter
    {
        /// <summary>One page a slide, at the slide's size, each shape's text at its place.</summary>
        public static PdfDocument Convert(IPresentation presentation) => new(((Deck)presentation).Pdf);
    }
}
