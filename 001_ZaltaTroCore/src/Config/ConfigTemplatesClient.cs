/*
 * Holds the summary returned when a configuration template is applied, and an exception that
 * carries the failing HTTP status code with its message.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Config;

public record ConfigTemplateApplyResponse(
    string Template,
    int Total,
    int Ok,
    int Failed,
    IReadOnlyList<ConfigTemplateApplyResult> Results);

public class ConfigTemplateException : Exception
{
    public ConfigTemplateException(int statusCode, string message)
        : base(message) => StatusCode = statusCode;

    public int StatusCode { get; }
}
