/*
 * Sends one bulk pre-register request through the sadmin API client and maps its JSON reply to a
 * BulkPreClaimResult. The request body is an anonymous object whose property names are the
 * server's snake_case keys. A non-2xx reply throws ChannelPartnerException with text from
 * SadminSessionClient.ErrorMessage. On success, lenient helpers read the top-level counts and each
 * per-serial object, defaulting missing values to null, 0 or false.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.Core.Channel;

/// <summary>
/// Partner operations sent through the sadmin API client (its token set by
/// <see cref="SadminSessionClient"/>): one request pre-registers a batch of serials for a customer
/// and returns the per-serial outcome. A non-2xx reply throws <see cref="ChannelPartnerException"/>.
/// </summary>
public class ChannelPartnerClient : IChannelPartnerClient
{
    /// <summary>
    /// The sadmin client, separate from the regular one; its token is set by
    /// SadminSessionClient.AuthenticateFromRegularSessionAsync when that call succeeds.
    /// </summary>
    private readonly FenvoRixApiClient _sadminSession;

    public ChannelPartnerClient(FenvoRixApiClient sadminSession)
    {
        _sadminSession = sadminSession;
    }

    public async Task<BulkPreClaimResult> PreClaimBulkAsync(BulkPreClaimRequest request)
    {
        // A null SecurityCode is sent as an empty string, matching the record's default.
        var body = JsonSerializer.Serialize(new
        {
            device_sns = request.SerialNumbers,
            customer_email = request.CustomerEmail,
            security_code = request.SecurityCode ?? string.Empty,
        });
        var message = new HttpRequestMessage(HttpMethod.Post, "/api/sadmin/devices/pre-claim-bulk")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        var response = await _sadminSession.SendAsync(message);
        var content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new ChannelPartnerException((int)response.StatusCode,
                SadminSessionClient.ErrorMessage(content, $"Bulk pre-register failed ({(int)response.StatusCode})"));
        }

        // Unlike the error path, a 2xx body that is not JSON makes Parse throw JsonException to
        // the caller. The using disposes the document only after every value has been copied out
        // as a string, int or bool.
        using var doc = JsonDocument.Parse(content);
        var root = doc.RootElement;
        var results = new List<BulkPreClaimSerialResult>();
        // A reply without a results array gives an empty list. Total, Succeeded and Failed are
        // taken from the server as given and are not recounted from this list.
        if (root.TryGetProperty("results", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                results.Add(new BulkPreClaimSerialResult(
                    Bool(item, "ok"),
                    String(item, "sn_input"),
                    String(item, "sn"),
                    String(item, "error"),
                    String(item, "message"),
                    Bool(item, "already_claimed")));
            }
        }
        // A reply without the customer's email echoes the one that was sent.
        return new BulkPreClaimResult(Int(root, "total"), Int(root, "succeeded"), Int(root, "failed"),
            String(root, "customer_email") ?? request.CustomerEmail, results);
    }

    private static string? String(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// A missing count, or one that is not an Int32 number, reads as 0.
    /// </summary>
    private static int Int(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var i) ? i : 0;

    /// <summary>Only a literal JSON true counts.</summary>
    private static bool Bool(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
}
