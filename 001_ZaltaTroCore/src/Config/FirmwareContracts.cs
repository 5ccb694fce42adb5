/*
 * Immutable records with value equality that carry firmware upload, deploy and catalog data.
 */
using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Config;

/// <summary>
/// Only the first four values are required; content type defaults to generic binary and
/// AutoDeleteAfterDeploy to true.
/// </summary>
public record FirmwareUploadRequest(string Model, string Version, string FileName, byte[] FileBytes, string ContentType = "application/octet-stream", string? ReleaseNotes = null, string? ExpectedChecksum = null, bool AutoDeleteAfterDeploy = true);
public record FirmwareDeployRequest(int FirmwareId, IReadOnlyList<int> DeviceIds, DateTimeOffset? ScheduledAt = null);
/// <summary>
/// ScheduledAt comes back as a string, unlike the request's nullable offset.
/// </summary>
public record FirmwareDeployResult(string Message, IReadOnlyList<int> DeviceIds, string ScheduledAt);
public record FirmwareCatalogEntry(int Id, string Model, string Version, string Filename, string Url, long FileSize, string Sha256Checksum, bool ChecksumVerified, string CreatedAt, string? ReleaseNotes);
