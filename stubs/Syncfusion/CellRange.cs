// Part of the Syncfusion stand-in (XlsIO): a block of a sheet's cells.
namespace Syncfusion.XlsIO;

/// <summary>Rows and columns count from 1 on the whole sheet; the text shown is the top left cell's.</summary>
internal sealed class CellRange(Worksheet sheet, int row, int column, int lastRow, int lastColumn) : IRange
{
    public int Row => row;
    public int LastRow => lastRow;
    public int Column => column;
    public int LastColumn => lastColumn;
    public string DisplayText => sheet.Text(row, column);
    public IRange this[int r, int c] => new CellRange(sheet, r, c, r, c);
}
