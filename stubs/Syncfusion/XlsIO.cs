// Stand-in for Syncfusion.XlsIO and its PDF renderer: spreadsheets.
namespace Syncfusion.XlsIO
{
    public enum ExcelVersion { Xlsx }

    public sealed class ExcelEngine : IDisposable
    {
        public ExcelApplication Excel => throw new NotImplementedException("issue 5");
        public void Dispose() { }
    }

    public sealed class ExcelApplication
    {
        public ExcelVersion DefaultVersion { get; set; }
        public Workbooks Workbooks => throw new NotImplementedException("issue 5");
    }

    public sealed class Workbooks
    {
        public IWorkbook Open(Stream stream) => throw new NotImplementedException("issue 5");
        public IWorkbook Open(Stream stream, string separator) => throw new NotImplementedException("issue 5");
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
        public PdfDocument ConvertToPDF(IWorkbook workbook) => throw new NotImplementedException("issue 5");
    }
}
