namespace ZaltaTro.Core.Config;

/// <summary>
/// バックアップ要求パラメータ
/// </summary>
/// <param name="ConfigText">設定内容（任意）</param>
/// <param name="VersionLabel">バージョンラベル（任意）</param>
/// <param name="Source">保存元（既定: manual）</param>
public record ConfigBackupRequest(
    string? ConfigText = null,
    string? VersionLabel = null,
    string Source = "manual");
