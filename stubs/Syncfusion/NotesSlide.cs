// Part of the Syncfusion stand-in (Presentation): a slide's notes page.
namespace Syncfusion.Presentation;

internal sealed record NotesSlide(ITextBody? NotesTextBody) : INotesSlide;
