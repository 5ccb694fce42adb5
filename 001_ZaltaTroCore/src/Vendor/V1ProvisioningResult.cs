/*
 * Declares immutable positional records that group vendor device state, broker credentials and
 * test harness outcomes, with no logic of their own.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZaltaTro.Core.Vendor;

/// <summary>
/// Typed models for vendor device status, MQTT credentials and the dev test harness.
/// </summary>
public record VendorDeviceStatus(
    string MacAddress,
    string DeviceName,
    string MqttClientId,
    string TopicPrefix,
    bool Connected,
    string Status,
    string ExpiresAt,
    string CreatedAt);

/// <summary>
/// Pairs a broker endpoint and login with four topics; ExpiresAt is a string, so any expiry check
/// must parse it first.
/// </summary>
public record VendorMqttCredentials(
    string Broker,
    int Port,
    string Username,
    string Password,
    string ClientId,
    string TelemetryTopic,
    string StatusTopic,
    string CommandTopic,
    string ConfigTopic,
    string ExpiresAt,
    string Note);

public record VendorTestCase(string Name, string Status, string Detail);

/// <summary>
/// Has a Reason instead of a Status and Detail.
/// </summary>
public record VendorDeferredTestCase(string Name, string Reason);

/// <summary>
/// Timestamps are kept as strings; Messages and StatusMessages are counts.
/// </summary>
public record VendorTestSession(
    string ConnectedAt,
    string DisconnectedAt,
    int Messages,
    int StatusMessages,
    bool TelemetryValid,
    string Result);
