/*
 * Declares the assistant contract, where text and image questions return a nullable
 * AssistantResponse and the device calls are keyed by an int device id.
 */
using System.Text.Json;

namespace ZaltaTro.Core.Automation;

public interface IAiAssistantClient
{
    Task<AssistantResponse?> AskAsync(string question, string locale = "auto", string? currentPage = null);
    Task ExecuteProposedActionAsync(ProposedAction action);
    Task<JsonElement> GetCapabilitiesAsync();
    Task<AssistantResponse?> AskImageAsync(byte[] imageBytes, string mimeType, string question = "", string locale = "auto");
    /// <summary>
    /// Locale defaults to "en" here, unlike the "auto" default of both ask methods.
    /// </summary>
    Task SendFeedbackAsync(string messageId, string userQuery, string aiResponse, int rating, string comment = "", string locale = "en");
    Task<AiCommandResult?> DiagnoseDeviceAsync(int deviceId, string deviceName);
    Task<GuidedRecoveryResult?> GuidedRecoveryPoeRebootAsync(int deviceId);
}
