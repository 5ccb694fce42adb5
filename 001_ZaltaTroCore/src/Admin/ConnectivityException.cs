/*
 * Carries an HTTP-style status code alongside a connectivity failure message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaltaTro.Core.Admin;

public class ConnectivityException(int statusCode, string message) : Exception(message) { public int StatusCode { get; } = statusCode; }
