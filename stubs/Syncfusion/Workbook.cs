// Part of the Syncfusion stand-in (XlsIO): a workbook of sheets, saved as XLSX through OpenXml.
using System.Globalization;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Syncfusion.Licensing;

namespace Syncfusion.XlsIO;

internal sealed class Workbook(List<Worksheet> sheets) : IWorkbook
{
    public IReadOnlyList<IWorksheet> Worksheets => sheets;
    public ExcelVersion Version { get; set; }

    /// <summary>
    /// Every sheet as it reads; a text that is a plain number goes in as a number. The trial notice is the
    /// file's comments property, so no cell holds it.
    /// </summary>
    public void SaveAs(Stream stream)
    {
        using var memory = new MemoryStream();
        using (var document = SpreadsheetDocument.Create(memory, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
        {
            var book = document.AddWorkbookPart();
            book.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook(new Sheets());
            uint id = 1;
            foreach (var sheet in sheets)
            {
                var part = book.AddNewPart<WorksheetPart>();
                part.Worksheet = new DocumentFormat.OpenXml.Spreadsheet.Worksheet(new SheetData(sheet.Rows.Select((cells, r) =>
                    new Row(cells.Select((text, c) => (text, c)).Where(cell => cell.text.Length > 0).Select(cell => Cell(cell.text, r, cell.c)))
                    { RowIndex = (uint)r + 1 })));
                // Sheet names are at most 31 characters, without the few that Excel keeps for itself.
                var name = Regex.Replace(sheet.Name, @"[\[\]:*?/\\]", "_");
                book.Workbook.Sheets!.Append(new Sheet { Id = book.GetIdOfPart(part), SheetId = id++, Name = name[..Math.Min(31, name.Length)] });
            }
            document.PackageProperties.Description = SyncfusionLicenseProvider.TrialNotice;
        }
        memory.Position = 0;
        memory.CopyTo(stream);
    }

    static Cell Cell(string text, int row, int column)
    {
        var reference = ColumnName(column) + (row + 1);
        bool number = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value) && value.ToString("R", CultureInfo.InvariantCulture) == text;
        return number ? new Cell { CellReference = reference, CellValue = new CellValue(text) }
            : new Cell(new InlineString(new Text(text))) { CellReference = reference, DataType = CellValues.InlineString };
    }

    /// <summary>0 is A, 25 is Z, 26 is AA.</summary>
    static string ColumnName(int index) => index < 26 ? ((char)('A' + index)).ToString() : ColumnName(index / 26 - 1) + (char)('A' + index % 26);
}
