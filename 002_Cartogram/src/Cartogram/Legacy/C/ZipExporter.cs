/*
 * Writes a minimal spreadsheet package as a ZIP archive of five XML entries, created in a fixed
 * order. Fixed parts come straight from the string table, the workbook wraps the escaped sheet
 * name, and the worksheet is built from headers and rows. Worksheet drives AppendRow with a
 * per-row delegate from a small holder class, and each delegate calls Cell, which picks numeric or
 * text output and addresses the cell through ColumnName.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using Resources;

namespace Cartogram2;

/// <summary>
/// Сохранение таблицы в формате XLSX (Office Open XML): ZIP с XML, без сторонних библиотек
/// и без COM Excel. Числа пишутся числовыми ячейками, прочие значения — текстовыми.
/// </summary>
internal static class ZipExporter
{
    /// <summary>
    /// Сохранить таблицу в XLSX.
    /// </summary>
    /// <param name="path">Полный путь выходного файла.</param>
    /// <param name="sheetName">Имя листа.</param>
    /// <param name="headers">Заголовки столбцов.</param>
    /// <param name="rows">Строки: значения столбцов.</param>
    public static void Export(string path, string sheetName, IList<string> headers, System.Collections.Generic.IList<object[]> rows)
    {
        // FileMode.Create replaces any existing file at path. The archive is disposed before the
        // stream, so it finishes writing the ZIP directory while the stream is still open.
        using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                WriteEntry(zip, StringTable.GetString327(), ContentTypes());
                WriteEntry(zip, StringTable.GetString328(), PackageRels());
                WriteEntry(zip, StringTable.GetString329(), Workbook(sheetName));
                WriteEntry(zip, StringTable.GetString330(), WorkbookRels());
                WriteEntry(zip, StringTable.GetString331(), Worksheet(headers, rows));
            }
        }
    }

    private static void WriteEntry(ZipArchive zip, string entryName, string content)
    {
        // Disposing the writer flushes and closes the entry stream. In Create mode only one entry
        // may be open at a time, so this must finish before the next entry is created. The
        // encoding writes no byte-order mark.
        using (StreamWriter streamWriter = new StreamWriter(zip.CreateEntry(entryName, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
        {
            streamWriter.Write(content);
        }
    }

    private static string ContentTypes()
    {
        return StringTable.GetString332();
    }

    private static string PackageRels()
    {
        return StringTable.GetString333();
    }

    private static string Workbook(string sheetName)
    {
        return StringTable.GetString334() + EscapeXml(sheetName) + StringTable.GetString335();
    }

    private static string WorkbookRels()
    {
        return StringTable.GetString336();
    }

    private static string Worksheet(System.Collections.Generic.IList<string> headers, System.Collections.Generic.IList<object[]> rows)
    {
        StringBuilder sb = new StringBuilder();
        HeaderCellSource headerSource = new HeaderCellSource();
        headerSource.Headers = headers;
        sb.Append(StringTable.GetString337());
        sb.Append(StringTable.GetString338());
        AppendRow(sb, 1, headerSource.Headers.Count, headerSource.HeaderCell);
        for (int i = 0; i < rows.Count; i++)
        {
            RowCellSource rowSource = new RowCellSource();
            rowSource.Values = rows[i];
            // Headers fill row 1 and data rows start at row 2, so rows[0] lands on row 2. Each row
            // writes as many cells as its own array holds, so rows may differ in length.
            rowSource.RowNumber = i + 2;
            AppendRow(sb, rowSource.RowNumber, rowSource.Values.Length, rowSource.ValueCell);
        }
        sb.Append(StringTable.GetString339());
        return sb.ToString();
    }

    private static void AppendRow(StringBuilder sb, int rowNumber, int cellCount, Func<int, string> cell)
    {
        sb.Append(StringTable.GetString340()).Append(rowNumber).Append(StringTable.GetString341());
        for (int i = 1; i <= cellCount; i++)
        {
            sb.Append(cell(i));
        }
        sb.Append(StringTable.GetString342());
    }

    private static string Cell(int column, int row, object value)
    {
        string text = ColumnName(column) + row.ToString(CultureInfo.InvariantCulture);
        // Only these four boxed types become numeric cells, converted to double and written in the
        // invariant culture; any other type, including float or decimal, is written as text.
        if (value is double || value is int || value is short || value is long)
        {
            double num = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return StringTable.GetString343() + text + StringTable.GetString344() + num.ToString(CultureInfo.InvariantCulture) + StringTable.GetString345();
        }
        string textValue = ((value != null) ? value.ToString() : null) ?? StringTable.GetString7();
        return StringTable.GetString343() + text + StringTable.GetString346() + EscapeXml(textValue) + StringTable.GetString347();
    }

    /// <summary>
    /// Converts a 1-based column number to letters in bijective base 26, prepending one letter per
    /// step: 1 gives A and 26 gives Z. For 28, (27 % 26) = 1 gives B, then 27 / 26 = 1 gives A, so
    /// the result is AB. A column of 0 or less returns the starting string unchanged.
    /// </summary>
    private static string ColumnName(int column)
    {
        string text = StringTable.GetString7();
        int num = column;
        while (num > 0)
        {
            int num2 = (num - 1) % 26;
            char c = (char)(65 + num2);
            text = c + text;
            num = (num - 1) / 26;
        }
        return text;
    }

    private static string EscapeXml(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return StringTable.GetString7();
        }
        return value.Replace(StringTable.GetString348(), StringTable.GetString349()).Replace(StringTable.GetString350(), StringTable.GetString351()).Replace(StringTable.GetString352(), StringTable.GetString353());
    }

    /// <summary>
    /// Holds the headers so that HeaderCell can serve as the per-column delegate; columns arrive
    /// 1-based and index the list at column - 1.
    /// </summary>
    private sealed class HeaderCellSource
    {
        public IList<string> Headers;

        internal string HeaderCell(int column)
        {
            return Cell(column, 1, Headers[column - 1]);
        }
    }

    private sealed class RowCellSource
    {
        public int RowNumber;

        public object[] Values;

        internal string ValueCell(int column)
        {
            return Cell(column, RowNumber, Values[column - 1]);
        }
    }
}
