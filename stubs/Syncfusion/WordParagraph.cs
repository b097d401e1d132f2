// Part of the Syncfusion stand-in (DocIO): one paragraph of a Word-family document.
namespace Syncfusion.DocIO.DLS;

/// <summary>A heading (level 1–6), a list item, or plain text when Level is 0 and it is no list item.</summary>
internal sealed record WordParagraph(int Level, bool ListItem, string Text);
