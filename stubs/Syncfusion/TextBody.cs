// Part of the Syncfusion stand-in (Presentation): the text of a shape or of the notes.
namespace Syncfusion.Presentation;

/// <summary>Paragraphs joined by '\n'; a line break within one is '\v'.</summary>
internal sealed record TextBody(string Text) : ITextBody;
