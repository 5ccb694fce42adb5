using System.Net;
using System.Text;

namespace ZaltaTro.Core.Fleet;

/// <summary>
/// One data row the CSV import left out. RowNumber is the file line the row starts on, the header
/// being line 1, so it matches the row number a spreadsheet shows.
/// </summary>
public sealed record DeviceCsvRowSkip(int RowNumber, string Reason);

/// <summary>
/// What <see cref="DeviceCsvImportParser.Parse"/> read from one file: the rows to report, the
/// rows it skipped, and a file-level error that ends the import before any row is used.
/// </summary>
public sealed record DeviceCsvImportResult(
    IReadOnlyList<ReportDeviceRequest> Rows,
    IReadOnlyList<DeviceCsvRowSkip> SkippedRows,
    DeviceCsvImportFileError FileError = DeviceCsvImportFileError.None,
    string? FileErrorDetail = null)
{
    public bool HasFileError => FileError != DeviceCsvImportFileError.None;
}

/// <summary>
/// Reads a device CSV (the device list's own Export CSV layout, or any file with a MAC column)
/// into report requests for POST /api/devices/adopt. Columns are found by their header name,
/// ignoring case, spaces, underscores and hyphens: mac / mac address, ip / ip address, name, and
/// sn / serial / serial number. Fields follow RFC 4180 (quoted fields, doubled quotes).
/// </summary>
public static class DeviceCsvImportParser
{
    /// <summary>The most data rows one file may hold; a larger file is refused as a whole.</summary>
    public const int MaxRows = 1000;

    public static DeviceCsvImportResult Parse(string csvContent)
    {
        // Blank lines are ignored everywhere, so a trailing newline or a gap between rows is no row.
        var records = ReadRecords(csvContent ?? string.Empty)
            .Where(r => r.Fields.Any(f => !string.IsNullOrWhiteSpace(f)))
            .ToList();
        if (records.Count == 0)
        {
            return FileError(DeviceCsvImportFileError.Empty, "The file holds no rows.");
        }

        var header = records[0].Fields.Select(NormalizeHeader).ToList();
        var macColumn = header.FindIndex(h => h is "mac" or "macaddress" or "macaddr");
        if (macColumn < 0)
        {
            return FileError(DeviceCsvImportFileError.MissingMacColumn, "The header row has no MAC column.");
        }
        var ipColumn = header.FindIndex(h => h is "ip" or "ipaddress");
        var nameColumn = header.FindIndex(h => h is "name" or "devicename");
        var snColumn = header.FindIndex(h => h is "sn" or "serial" or "serialnumber");

        // The row cap is checked before any value is read, so an oversized file is refused whole.
        var dataRows = records.Skip(1).ToList();
        if (dataRows.Count > MaxRows)
        {
            return FileError(DeviceCsvImportFileError.TooManyRows,
                $"The file has {dataRows.Count} rows; at most {MaxRows} can be imported at once.");
        }

        var rows = new List<ReportDeviceRequest>();
        var skipped = new List<DeviceCsvRowSkip>();
        var seenMacs = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (line, fields) in dataRows)
        {
            var mac = Field(fields, macColumn);
            if (mac.Length == 0)
            {
                skipped.Add(new DeviceCsvRowSkip(line, "no MAC"));
                continue;
            }
            var macDigits = MacDigits(mac);
            if (macDigits is null)
            {
                skipped.Add(new DeviceCsvRowSkip(line, $"invalid MAC \"{mac}\""));
                continue;
            }
            // The first row of a MAC wins; "aa-bb-.." and "AA:BB:.." are the same device.
            if (!seenMacs.Add(macDigits))
            {
                skipped.Add(new DeviceCsvRowSkip(line, $"duplicate MAC {mac}"));
                continue;
            }
            var ip = Field(fields, ipColumn);
            if (ip.Length > 0 && !IPAddress.TryParse(ip, out _))
            {
                skipped.Add(new DeviceCsvRowSkip(line, $"invalid IP \"{ip}\""));
                continue;
            }
            rows.Add(new ReportDeviceRequest(mac, ip, Field(fields, nameColumn), Field(fields, snColumn)));
        }

        return new DeviceCsvImportResult(rows, skipped);
    }

    private static DeviceCsvImportResult FileError(DeviceCsvImportFileError error, string detail) =>
        new(Array.Empty<ReportDeviceRequest>(), Array.Empty<DeviceCsvRowSkip>(), error, detail);

    private static string NormalizeHeader(string header) =>
        new string(header.Where(c => !char.IsWhiteSpace(c) && c != '_' && c != '-').ToArray()).ToLowerInvariant();

    /// <summary>A missing column or a short row reads as an empty, trimmed value.</summary>
    private static string Field(IReadOnlyList<string> fields, int column) =>
        column >= 0 && column < fields.Count ? fields[column].Trim() : string.Empty;

    /// <summary>
    /// The twelve hex digits of a MAC written with ':', '-' or '.' separators or none, upper
    /// case; null when the text is no MAC.
    /// </summary>
    private static string? MacDigits(string mac)
    {
        var digits = new string(mac.Where(c => c is not (':' or '-' or '.')).ToArray()).ToUpperInvariant();
        return digits.Length == 12 && digits.All(Uri.IsHexDigit) ? digits : null;
    }

    /// <summary>
    /// Splits the text into records with the line each starts on. A quoted field may hold commas,
    /// line breaks and doubled quotes.
    /// </summary>
    private static List<(int Line, List<string> Fields)> ReadRecords(string text)
    {
        var records = new List<(int, List<string>)>();
        var fields = new List<string>();
        var field = new StringBuilder();
        var inQuotes = false;
        var line = 1;
        var recordLine = 1;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    if (c == '\n') line++;
                    field.Append(c);
                }
                continue;
            }

            switch (c)
            {
                case '"':
                    inQuotes = true;
                    break;
                case ',':
                    fields.Add(field.ToString());
                    field.Clear();
                    break;
                case '\r':
                    break;
                case '\n':
                    fields.Add(field.ToString());
                    field.Clear();
                    records.Add((recordLine, fields));
                    fields = new List<string>();
                    line++;
                    recordLine = line;
                    break;
                default:
                    field.Append(c);
                    break;
            }
        }

        if (field.Length > 0 || fields.Count > 0)
        {
            fields.Add(field.ToString());
            records.Add((recordLine, fields));
        }
        return records;
    }
}
