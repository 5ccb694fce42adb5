/*
 * Lists MQTT client statuses, and authentication events since a window string defaulting to "1h".
 */
namespace ZaltaTro.Core.Admin;

public interface IMqttDiagnosticsClient
{
    Task<IReadOnlyList<MqttClientStatus>> GetClientsAsync();
    Task<IReadOnlyList<MqttAuthEvent>> GetAuthEventsAsync(string since = "1h");
}
