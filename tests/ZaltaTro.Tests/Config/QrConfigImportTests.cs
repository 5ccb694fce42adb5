/*
 * Covers the QR import path: QrConfigPayloadParser turns scanned text into a QrConfigPayload, and
 * QrConfigImportClient posts it to the import route as a multipart file part. The theory lists
 * scanned texts the parser must refuse with QrConfigPayloadException rather than any other
 * exception.
 */
using System.Text.Json;
using ZaltaTro.Core.Config;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Config;

public class QrConfigImportTests
{
    [Fact]
    public async Task Scanned_payload_is_parsed_and_imported_as_a_json_file_part()
    {
        var cloud = new FakeCloud().OnJson("POST", "/api/config-mgmt/configs/import", """{"message":"imported","count":1}""");

        // Inside the raw literal, \n is a JSON escape, so the parsed config_text holds a real
        // newline. This is why the plain C# string it is compared with uses "\n".
        var payload = QrConfigPayloadParser.Parse("""{"device_id":17,"config_text":"hostname ap-17\nvlan 20"}""");
        await new QrConfigImportClient(cloud.Client()).ImportAsync(payload);

        Assert.Equal(new QrConfigPayload(17, "hostname ap-17\nvlan 20"), payload);
        var body = Assert.Single(cloud.Requests).Body;
        Assert.Contains("name=file; filename=qr-config.json", body);
        // When the payload is serialised back into the file part, the newline is escaped again, so
        // the JSON text matches the scanned one.
        Assert.Contains("""{"device_id":17,"config_text":"hostname ap-17\nvlan 20"}""", body);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("[1,2]")]
    [InlineData("""{"config_text":"x"}""")]
    [InlineData("""{"device_id":0,"config_text":"x"}""")]
    [InlineData("""{"device_id":2.5,"config_text":"x"}""")]
    [InlineData("""{"device_id":"5","config_text":"x"}""")]
    [InlineData("""{"device_id":5,"config_text":7}""")]
    public void Malformed_payload_is_refused_with_the_payload_exception(string scanned)
    {
        Assert.Throws<QrConfigPayloadException>(() => QrConfigPayloadParser.Parse(scanned));
    }
}
