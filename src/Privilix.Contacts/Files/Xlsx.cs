using ClosedXML.Excel;

namespace Privilix.Contacts.Files;

/// <summary>Excel workbooks (.xlsx), read and written through ClosedXML, every cell as text.</summary>
public static class Xlsx
{
    /// <summary>Every row of the first worksheet, cells in column order; an empty cell is "".</summary>
    public static List<string[]> Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        XLWorkbook workbook;
        try
        {
            workbook = new XLWorkbook(new MemoryStream(bytes));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A ZIP that is no workbook, or a damaged one: refused as ContactFile.Load refuses
            // what it cannot read.
            throw new InvalidDataException("This is not a vCard (.vcf), CSV or Excel (.xlsx) file.", ex);
        }

        using var _ = workbook;
        var sheet = workbook.Worksheets.First();
        var used = sheet.RangeUsed();
        if (used is null)
        {
            return [];
        }

        var width = used.LastColumn().ColumnNumber();
        return Enumerable.Range(1, used.LastRow().RowNumber())
            .Select(r => Enumerable.Range(1, width).Select(c => sheet.Cell(r, c).GetFormattedString()).ToArray())
            .ToList();
    }

    /// <summary>The rows on one worksheet named <paramref name="sheetName"/>, every cell as text.</summary>
    public static byte[] Write(IReadOnlyList<string[]> rows, string sheetName)
    {
        ArgumentNullException.ThrowIfNull(rows);
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(sheetName);
        for (var r = 0; r < rows.Count; r++)
        {
            for (var c = 0; c < rows[r].Length; c++)
            {
                // Text, so a number such as 0123 keeps its leading zero.
                sheet.Cell(r + 1, c + 1).SetValue(rows[r][c] ?? string.Empty);
            }
        }

        using var ms = new MemoryStream();
        workbook.SaveAs(ms);
        return ms.ToArray();
    }
}
