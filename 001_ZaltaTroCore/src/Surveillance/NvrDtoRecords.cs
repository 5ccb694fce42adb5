using System;
using System.Collections.Generic;

namespace ZaltaTro.Core.Surveillance;

public record NvrChannelDeviceInfo(
    string DeviceName,
    string Model,
    string SerialNumber,
    string FirmwareVersion,
    string Manufacturer,
    string Mac);

/// <summary>
/// IsSupport and SupportCfg are nullable, so an unset value stays distinct from false.
/// </summary>
public record NvrSmartCapability(
    string RuleName,
    bool? IsSupport,
    bool? SupportCfg);

public record NvrAlarmCapability(string CapabilityName, bool IsSupported);

public record NvrRecordingFile(string FileName, long RecordType, DateTime Begin, DateTime End);

/// <summary>
/// Nums is stored apart from Files, and nothing here ties it to Files.Count.
/// </summary>
public record NvrRecordingSearchResult(int Nums, IReadOnlyList<NvrRecordingFile> Files);

public record NvrMergeSegmentRange(DateTime Begin, DateTime End);

/// <summary>
/// Record equality compares Bytes by array reference, so results holding equal content in separate
/// arrays are unequal.
/// </summary>
public record NvrMergeExportResult(byte[] Bytes, string Strategy, string FileName);

public record NvrAlarmInfoRow(string Key, string ValueText);
