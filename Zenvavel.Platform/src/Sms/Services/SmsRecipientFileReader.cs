/*
 * Turns an uploaded CSV, TXT or XLSX recipient list into an SmsRecipientFile of mobile numbers,
 * each with named parameter values from its row. Read picks a parser from the file extension:
 * ReadDelimited splits text into rows, while ReadWorkbook unzips the workbook, resolves shared
 * strings and reads one worksheet into the same grid of string rows. ReadRows then picks the
 * recipient column, decides whether the first row is a header, and builds one recipient per row
 * that has a non-blank number. Broken archives, broken XML and out-of-range cell references come
 * back as a failed Result.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Platform.Features.Sms.Services;

/// <summary>
/// خواندن فایل‌های CSV و XLSX گیرندگان پیامک: یک ستون شماره همراه (به‌صورت خودکار شناسایی می‌شود)
/// و بقیهٔ ستون‌ها به‌عنوان پارامتر الگوها و متن‌های ارسالی به همان گیرنده.
/// </summary>
public static class SmsRecipientFileReader
{
    /// <summary>
    /// Caps the recipients kept by ReadRows; ReadWorkbook also stops once it holds one more row
    /// than this.
    /// </summary>
    public const int MaxRows = 100_000;

    // بیشترین تعداد ستون یک کاربرگ در قالب xlsx (ستون XFD)
    private const int MaxColumns = 16_384;

    /// <summary>
    /// FindRecipientColumn compares these case-insensitively, after trimming the header and turning
    /// underscores into spaces, both as is and with spaces removed.
    /// </summary>
    private static readonly string[] RecipientHeaders = ["mobile", "phone", "phonenumber", "mobilenumber", "number", "recipient", "to", "tel", "موبایل", "شماره", "تلفن", "شماره موبایل", "گیرنده"];
    private static readonly XNamespace Spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>
    /// Extension matching ignores case, and a missing name or extension is read as delimited text.
    /// Only InvalidDataException and XmlException become failures; any other exception reaches the
    /// caller.
    /// </summary>
    public static Result<SmsRecipientFile> Read(Stream content, string? fileName)
    {
        ArgumentNullException.ThrowIfNull(content);
        var extension = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
        try
        {
            return extension switch
            {
                ".xlsx" => ReadRows(ReadWorkbook(content)),
                ".csv" or ".txt" or "" => ReadRows(ReadDelimited(content)),
                _ => Result.Failure<SmsRecipientFile>(new Error("sms.file_unsupported", "فقط فایل‌های CSV، TXT و XLSX پشتیبانی می‌شوند. فایل اکسل قدیمی (xls) را ابتدا به xlsx یا CSV تبدیل کنید.")),
            };
        }
        catch (InvalidDataException)
        {
            // Raised for a stream that is not a valid zip, and by ColumnIndex for a column past
            // XFD.
            return Result.Failure<SmsRecipientFile>(new Error("sms.file_unreadable", "فایل خوانده نشد؛ ممکن است خراب یا از نوع دیگری باشد."));
        }
        catch (XmlException)
        {
            return Result.Failure<SmsRecipientFile>(new Error("sms.file_unreadable", "ساختار فایل اکسل خوانده نشد."));
        }
    }

    /// <summary>
    /// Example: headers "Mobile,Name,Code" give recipient column 0 and the names recipient, Name
    /// and Code. A row holding a number, "Ali" and an empty code gives one recipient whose only
    /// token is Name=Ali. The number is only trimmed here, not normalized.
    /// </summary>
    private static Result<SmsRecipientFile> ReadRows(IReadOnlyList<string[]> grid)
    {
        if (grid.Count == 0)
        {
            return Result.Failure<SmsRecipientFile>(new Error("sms.file_empty", "فایل خالی است."));
        }

        var headers = grid[0];
        var recipientColumn = FindRecipientColumn(headers);
        int firstDataRow;
        string[] names;
        // If the first row's value in the chosen column already parses as a phone number, that row
        // is data, so every other column is named by position: token1, token2 and so on.
        if (SmsPhoneNumbers.TryNormalize(headers.ElementAtOrDefault(recipientColumn), out _))
        {
            // ردیف نخست خودش شماره است → فایل بدون عنوان ستون
            firstDataRow = 0;
            names = headers.Select((header, index) => index == recipientColumn ? "recipient" : $"token{index + 1}").ToArray();
        }
        else
        {
            firstDataRow = 1;
            // Blank header cells fall back to the same positional name; repeated header texts are
            // kept as they are.
            names = headers.Select((header, index) => index == recipientColumn ? "recipient" : Normalize(header, index)).ToArray();
        }

        var recipients = new List<SmsFileRecipient>(Math.Min(grid.Count, 1024));
        var warnings = new List<string>();
        for (var row = firstDataRow; row < grid.Count; row++)
        {
            var cells = grid[row];
            // A row too short to reach the recipient column yields null here and is skipped like a
            // blank number.
            var mobile = cells.ElementAtOrDefault(recipientColumn)?.Trim();
            if (string.IsNullOrWhiteSpace(mobile))
            {
                continue;
            }
            var tokens = new List<SmsParameterValue>(Math.Max(cells.Length - 1, 0));
            // Cells beyond the header width have no name and are dropped.
            for (var column = 0; column < cells.Length && column < names.Length; column++)
            {
                if (column != recipientColumn && !string.IsNullOrWhiteSpace(cells[column]))
                {
                    tokens.Add(new SmsParameterValue(names[column], cells[column].Trim()));
                }
            }
            recipients.Add(new SmsFileRecipient(mobile, tokens));
            // Only kept recipients count, so skipped blank rows do not use up the cap.
            if (recipients.Count >= MaxRows)
            {
                warnings.Add($"فقط {MaxRows} ردیف نخست خوانده شد.");
                break;
            }
        }

        return recipients.Count == 0
            ? Result.Failure<SmsRecipientFile>(new Error("sms.file_no_rows", "هیچ ردیفی با شمارهٔ موبایل در فایل پیدا نشد."))
            : Result.Success(new SmsRecipientFile(recipients, [.. names.Where(column => column != "recipient")], warnings));
    }

    private static int FindRecipientColumn(string[] headers)
    {
        for (var index = 0; index < headers.Length; index++)
        {
            // Example: "Mobile_Number" becomes "mobile number", which fails the first lookup but
            // matches "mobilenumber" once spaces are removed. The first matching column wins; with
            // no match, column 0 is assumed.
            var header = headers[index].Trim().ToLowerInvariant().Replace('_', ' ');
            if (RecipientHeaders.Contains(header, StringComparer.OrdinalIgnoreCase) || RecipientHeaders.Contains(header.Replace(" ", string.Empty), StringComparer.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return 0;
    }

    private static string Normalize(string header, int index)
    {
        var value = header?.Trim();
        // The index is zero-based, so a blank third header becomes token3.
        return string.IsNullOrEmpty(value) ? $"token{index + 1}" : value;
    }

    private static IReadOnlyList<string[]> ReadDelimited(Stream content)
    {
        // The whole stream is read into memory. UTF-8 is assumed unless a byte order mark says
        // otherwise, and disposing the reader also disposes the caller's stream.
        using var reader = new StreamReader(content, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var text = reader.ReadToEnd();
        var separator = DetectSeparator(text);
        var rows = new List<string[]>();
        var cells = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        // Inside quotes every character belongs to the cell, separators and line breaks included.
        // A doubled quote is a literal quote, and a single quote ends quoting. Example:
        // a,"b,""c""" gives the cells a and b,"c". An unclosed quote pulls the rest of the text
        // into one cell.
        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (quoted)
            {
                if (ch != '"')
                {
                    current.Append(ch);
                    continue;
                }
                if (index + 1 < text.Length && text[index + 1] == '"')
                {
                    current.Append('"');
                    index++;
                    continue;
                }
                quoted = false;
                continue;
            }

            switch (ch)
            {
                // Carriage returns outside quotes are dropped, so CRLF and LF files split alike;
                // inside quotes they are kept.
                case '\r':
                    continue;
                case '\n':
                    cells.Add(current.ToString());
                    current.Clear();
                    // Rows whose cells are all blank are dropped, here and at the final flush.
                    if (cells.Any(value => !string.IsNullOrWhiteSpace(value)))
                    {
                        rows.Add(cells.ToArray());
                    }
                    cells.Clear();
                    break;
                // A quote opens quoting only at the start of a cell; anywhere else it is an
                // ordinary character. Text after a closing quote joins the same cell.
                case '"' when current.Length == 0:
                    quoted = true;
                    break;
                default:
                    if (ch == separator)
                    {
                        cells.Add(current.ToString());
                        current.Clear();
                    }
                    else
                    {
                        current.Append(ch);
                    }
                    break;
            }
        }
        // Flushes the last row when the text does not end with a newline.
        cells.Add(current.ToString());
        if (cells.Any(value => !string.IsNullOrWhiteSpace(value)))
        {
            rows.Add(cells.ToArray());
        }
        return rows;
    }

    private static char DetectSeparator(string text)
    {
        // Only the first line is counted, quoted text included. Example: "mobile;name;city" has
        // two semicolons and no commas or tabs, so ';' wins; a line with none of the three falls
        // back to ','.
        var firstLine = text.Split('\n')[0];
        var counts = new Dictionary<char, int> { [','] = firstLine.Count(character => character == ','), [';'] = firstLine.Count(character => character == ';'), ['\t'] = firstLine.Count(character => character == '\t') };
        var best = counts.MaxBy(entry => entry.Value);
        return best.Value > 0 ? best.Key : ',';
    }

    private static IReadOnlyList<string[]> ReadWorkbook(Stream content)
    {
        // leaveOpen keeps the caller's stream open after the archive is disposed.
        using var archive = new ZipArchive(content, ZipArchiveMode.Read, leaveOpen: true);
        var sharedStrings = ReadSharedStrings(archive);
        // Takes the first matching entry in archive order, which need not be the workbook's first
        // visible sheet.
        var sheet = archive.Entries.FirstOrDefault(entry => entry.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase) && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
        if (sheet is null)
        {
            return Array.Empty<string[]>();
        }
        using var stream = sheet.Open();
        var document = XDocument.Load(stream);
        var rows = new List<string[]>();
        foreach (var row in document.Descendants(Spreadsheet + "row"))
        {
            // ستون‌های بیرون از پهنای ردیف نخست هرگز خوانده نمی‌شوند
            var width = rows.Count > 0 ? rows[0].Length : MaxColumns;
            var cells = new List<string>();
            foreach (var cell in row.Elements(Spreadsheet + "c"))
            {
                // A cell without an r reference gets index 0 and is appended after the previous
                // cell. The padding loop fills gaps left by omitted empty cells: a C cell right
                // after an A cell gets one empty string for B.
                var columnIndex = ColumnIndex(cell.Attribute("r")?.Value);
                // Before any row is kept the width is the sheet maximum. After that it is the
                // first kept row's length, which ends at its last stored cell; in a headerless
                // sheet that row is data.
                if (columnIndex >= width)
                {
                    continue;
                }
                while (cells.Count < columnIndex)
                {
                    cells.Add(string.Empty);
                }
                cells.Add(ReadCell(cell, sharedStrings));
            }
            if (cells.Any(value => !string.IsNullOrWhiteSpace(value)))
            {
                rows.Add(cells.ToArray());
            }
            // Stops after MaxRows + 1 non-blank rows, which leaves room for a header; ReadRows
            // applies the recipient cap.
            if (rows.Count > MaxRows)
            {
                break;
            }
        }
        return rows;
    }

    private static string ReadCell(XElement cell, IReadOnlyList<string> sharedStrings)
    {
        var type = cell.Attribute("t")?.Value;
        if (type == "inlineStr")
        {
            // Inline strings join all their text runs.
            return string.Concat(cell.Descendants(Spreadsheet + "t").Select(text => text.Value));
        }
        var value = cell.Element(Spreadsheet + "v")?.Value;
        if (value is null)
        {
            return string.Empty;
        }
        if (type != "s")
        {
            // Values that are not shared strings, such as numbers, come back as the raw stored
            // text, without cell formatting.
            return value;
        }
        // A shared-string index that fails to parse or is out of range gives an empty cell, not an
        // error.
        return int.TryParse(value, CultureInfo.InvariantCulture, out var index) && index >= 0 && index < sharedStrings.Count
            ? sharedStrings[index]
            : string.Empty;
    }

    private static IReadOnlyList<string> ReadSharedStrings(ZipArchive archive)
    {
        var entry = archive.GetEntry("xl/sharedStrings.xml");
        if (entry is null)
        {
            // With no shared-string part, every s-typed cell reads as empty.
            return Array.Empty<string>();
        }
        using var stream = entry.Open();
        var document = XDocument.Load(stream);
        var strings = new List<string>();
        // Each si item joins all of its t descendants, so rich-text runs read as one string. Its
        // position in the list is the index that s cells refer to.
        strings.AddRange(document.Descendants(Spreadsheet + "si").Select(item => string.Concat(item.Descendants(Spreadsheet + "t").Select(text => text.Value))));
        return strings;
    }

    /// <summary>
    /// Reads the leading letters as a bijective base-26 number: "A" is 1, "Z" is 26, "AA" is 27,
    /// and "XFD" is 24·676 + 6·26 + 4 = 16384. The result is made zero-based, so "B7" gives 1. The
    /// first digit ends the scan, and a missing or letterless reference gives 0.
    /// </summary>
    private static int ColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return 0;
        }
        var index = 0;
        foreach (var character in reference)
        {
            if (!char.IsAsciiLetter(character))
            {
                break;
            }
            index = index * 26 + (char.ToUpperInvariant(character) - 'A' + 1);
            // Checking on each letter stops a long run of letters before the int overflows; Read
            // turns the exception into file_unreadable.
            if (index > MaxColumns)
            {
                throw new InvalidDataException("Cell reference is outside the worksheet column range.");
            }
        }
        return Math.Max(index - 1, 0);
    }
}
