// Stand-in for Syncfusion.XlsIO and its PDF renderer: spreadsheets.
namespace Syncfusion.XlsIO
{
    public enum ExcelVersion { Xlsx }

    public sealed class ExcelEngine : IDisposable
    {
        public ExcelApplication Excel { get; } = new();
        public void Dispose() { }
    }

    public sealed class ExcelApplication
    {
        public ExcelVersion DefaultVersion { get; set; }
        public Workbooks Workbooks { get; } = new();
    }

    public sealed class Workbooks
    {
        /// <summary>XLSX, XLSM or XLS, every sheet as the texts its cells show.</summary>
        public IWorkbook Open(Stream stream) => SheetReader.Excel(stream);

        /// <summary>Text split at the separator, one sheet named after the file.</summary>
        public IWorkbook Open(Stream stream, string separator) => SheetReader.Delimited(stream, separator);
    }

    public interface IWorkbook
    {
        IReadOnlyList<IWorksheet> Worksheets { get; }
        ExcelVersion Version { get; set; }
        void SaveAs(Stream stream);
    }

    public interface IWorksheet
    {
        string Name { get; }
        IRange UsedRange { get; }
        IRange Range { get; }
        void SaveAs(Stream stream, string separator);
    }

    /// <summary>A block of cells; rows and columns count from 1.</summary>
    public interface IRange
    {
        int Row { get; }
        int LastRow { get; }
        int Column { get; }
        int LastColumn { get; }
        string DisplayText { get; }
        IRange this[int row, int column] { get; }
    }
}

namespace Syncfusion.XlsIORenderer
{
    using Syncfusion.Pdf;
    using Syncfusion.XlsIO;

    public sealed class XlsIORenderer
    {
        /// <summary>Each sheet from a new page under its name, as rows of cells; a wide sheet is drawn smaller.</summary>
        public PdfDocument ConvertToPDF(IWorkbook workbook)
        {
            var layout = new PdfLayout();
            foreach (var sheet in workbook.Worksheets)
            {
                layout.NewPage();
                layout.Flow(sheet.Name, 14, bold: true);
                var used = sheet.UsedRange;
                var rows = Enumerable.Range(used.Row, Math.Max(0, used.LastRow - used.Row + 1))
                    .Select(row => Enumerable.Range(used.Column, Math.Max(0, used.LastColumn - used.Column + 1))
                        .Select(column => sheet.Range[row, column].DisplayText).ToList()).ToList();
                if (rows.Count == 0) continue;
                var widths = Enumerable.Range(0, rows[0].Count)
                    .Select(i => Math.Clamp(rows.Max(row => layout.Measure(row[i], 9, false)) + 8, 24, 200)).ToList();
                double scale = Math.Min(1, layout.Usable / widths.Sum());
                foreach (var row in rows) layout.Row(row, [.. widths.Select(w => w * scale)], Math.Max(3, 9 * scale));
            }
            return layout.Finish();
        }
    }
}
