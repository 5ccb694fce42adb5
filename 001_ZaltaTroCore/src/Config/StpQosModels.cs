using System.Text.Json.Serialization;
namespace ZaltaTro.Core.Config;

/// <summary>STP update result.</summary>
public record StpUpdateResult(string Status, string MsgType, string Msg);

/// <summary>QoS global update request. All fields optional.</summary>
public record QosGlobalUpdate(
    [property: JsonPropertyName("mode")] int? Mode = null,
    [property: JsonPropertyName("type")] int? Type = null);

/// <summary>QoS per-port update request. Port is required; all setting fields optional.</summary>
public record QosPortUpdate(
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("cos")] int? Cos = null,
    [property: JsonPropertyName("state")] bool? State = null,
    [property: JsonPropertyName("remark_cos")] bool? RemarkCos = null,
    [property: JsonPropertyName("remark_dscp")] bool? RemarkDscp = null);

/// <summary>QoS rate-limit update request. Port is required; all setting fields optional.</summary>
public record QosRateUpdate(
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("ingress_enable")] bool? IngressEnable = null,
    [property: JsonPropertyName("ingress_rate")] int? IngressRate = null,
    [property: JsonPropertyName("egress_enable")] bool? EgressEnable = null,
    [property: JsonPropertyName("egress_rate")] int? EgressRate = null);

/// <summary>QoS per-port setting result. All fields nullable.</summary>
public record QosPortResult(
    [property: JsonPropertyName("port")] int? Port,
    [property: JsonPropertyName("cos")] int? Cos,
    [property: JsonPropertyName("state")] bool? State,
    [property: JsonPropertyName("remark_cos")] bool? RemarkCos,
    [property: JsonPropertyName("remark_dscp")] bool? RemarkDscp);

/// <summary>QoS rate-limit setting result. All fields nullable.</summary>
public record QosRateResult(
    [property: JsonPropertyName("port")] int? Port,
    [property: JsonPropertyName("ingress_enable")] bool? IngressEnable,
    [property: JsonPropertyName("ingress_rate")] int? IngressRate,
    [property: JsonPropertyName("egress_enable")] bool? EgressEnable,
    [property: JsonPropertyName("egress_rate")] int? EgressRate);
