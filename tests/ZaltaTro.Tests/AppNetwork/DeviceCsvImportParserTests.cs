/*
 * Feeds DeviceCsvImportParser text shaped like the export and checks what it keeps, skips and
 * refuses. A valid row becomes a ReportDeviceRequest. A bad row is skipped with its physical line
 * number. A file-level error, such as an empty file, a missing MAC column or too many rows,
 * returns no rows at all.
 */
using ZaltaTro.Core.Fleet;

namespace ZaltaTro.Tests.AppNetwork;

public class DeviceCsvImportParserTests
{
    [Fact]
    public void Export_layout_reads_back_as_report_rows_and_bad_rows_are_skipped_with_their_line()
    {
        var csv = "id,name,type,mac,ip,model,sn\r\n"
                + "1,\"Lobby, cam\",camera,aa:bb:cc:dd:ee:01,192.168.1.10,X1,SN1\r\n"
                + "\r\n"
                + "2,Gate,camera,,192.168.1.11,X1,SN2\r\n"
                + "3,Dup,camera,AA-BB-CC-DD-EE-01,192.168.1.12,X1,SN3\r\n"
                + "4,Bad,camera,zz:bb,192.168.1.13,X1,SN4\r\n"
                + "5,BadIp,switch,aa:bb:cc:dd:ee:05,300.1.1.1,S1,SN5\r\n"
                + "6,Core,switch,aa:bb:cc:dd:ee:06,,S1,SN6";

        var result = DeviceCsvImportParser.Parse(csv);

        Assert.False(result.HasFileError);
        Assert.Equal(
            new[]
            {
                new ReportDeviceRequest("aa:bb:cc:dd:ee:01", "192.168.1.10", "Lobby, cam", "SN1"),
                new ReportDeviceRequest("aa:bb:cc:dd:ee:06", "", "Core", "SN6"),
            },
            result.Rows);
        Assert.Equal(new[] { 4, 5, 6, 7 }, result.SkippedRows.Select(s => s.RowNumber));
    }

    [Theory]
    [InlineData("", DeviceCsvImportFileError.Empty)]
    [InlineData("\r\n \r\n", DeviceCsvImportFileError.Empty)]
    [InlineData("name,ip\nA,10.0.0.1", DeviceCsvImportFileError.MissingMacColumn)]
    public void File_level_errors_end_the_import(string csv, DeviceCsvImportFileError expected)
    {
        var result = DeviceCsvImportParser.Parse(csv);

        Assert.Equal(expected, result.FileError);
        Assert.Empty(result.Rows);
    }

    [Fact]
    public void More_rows_than_the_cap_refuse_the_whole_file()
    {
        // Each row gets a distinct MAC built from the index's high and low bytes, so only the row
        // count can trip the cap. "MAC Address" is accepted as the MAC column heading.
        var lines = Enumerable.Range(0, DeviceCsvImportParser.MaxRows + 1)
            .Select(i => $"02:00:00:00:{i / 256:X2}:{i % 256:X2}");
        var result = DeviceCsvImportParser.Parse("MAC Address\n" + string.Join("\n", lines));

        Assert.Equal(DeviceCsvImportFileError.TooManyRows, result.FileError);
        Assert.Empty(result.Rows);
    }
}
