// Part of the Syncfusion stand-in (Presentation): a shape's text, place and size on its slide.
namespace Syncfusion.Presentation;

/// <summary>Places and sizes in points from the slide's top left corner.</summary>
internal sealed record DeckShape(ITextBody? TextBody, double Top, double Left, double Width, double FontSize, bool Title) : IShape;
