/*
 * Document kinds the conversion code distinguishes.
 */
namespace Wheel.Conversion;

public enum DocumentKind { Word, Text, Markdown, Spreadsheet, Presentation, Pdf }
