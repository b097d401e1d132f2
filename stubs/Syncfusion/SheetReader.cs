// Part of the Syncfusion stand-in (XlsIO): reads workbooks and delimited text into sheets of display texts.
using System.Globalization;
using System.Text;
using ExcelDataReader;

namespace Syncfusion.XlsIO;

internal static class SheetReader
{
    /// <summary>XLSX, XLSM and XLS through ExcelDataReader; numbers and dates shown the same on every PC.</summary>
    public static Workbook Excel(Stream stream)
    {
        // XLS files name their code page, which .NET knows only once this provider is in.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        var sheets = new List<Worksheet>();
        do
        {
            var rows = new List<string[]>();
            while (reader.Read()) rows.Add([.. Enumerable.Range(0, reader.FieldCount).Select(i => Display(reader.GetValue(i)))]);
            sheets.Add(new Worksheet(reader.Name, rows));
        } while (reader.NextResult());
        return new Workbook(sheets);
    }

    static string Display(object? value) => value switch
    {
        null => "",
        DateTime date => date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        bool flag => flag ? "TRUE" : "FALSE",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>Fields split at the separator; a quoted field keeps separators, line breaks and doubled quotes.</summary>
    public static Workbook Delimited(Stream stream, string separator)
    {
        var text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
        var rows = new List<string[]>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                else quoted = false;
            }
            else if (c == '"' && field.Length == 0) quoted = true;
            else if (string.CompareOrdinal(text, i, separator, 0, separator.Length) == 0)
            {
                row.Add(field.ToString());
                field.Clear();
                i += separator.Length - 1;
            }
            else if (c is '\n' or '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString());
                field.Clear();
                rows.Add([.. row]);
                row.Clear();
            }
            else field.Append(c);
        }
        if (field.Length > 0 || row.Count > 0) rows.Add([.. row, field.ToString()]);
        var name = stream is FileStream file ? Path.GetFileNameWithoutExtension(file.Name) : "Sheet1";
        return new Workbook([new Worksheet(name, rows)]);
    }
}
