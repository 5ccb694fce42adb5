namespace ZaltaTro.Core.Config;

/// <summary>
/// 保存済みバージョン情報
/// </summary>
/// <param name="Id">バックアップID</param>
/// <param name="DeviceId">デバイスID</param>
/// <param name="Version">バージョン番号</param>
/// <param name="VersionLabel">バージョンラベル</param>
/// <param name="Source">保存元</param>
/// <param name="ConfigHash">設定内容のハッシュ</param>
/// <param name="CreatedBy">保存者</param>
/// <param name="CreatedAt">保存日時</param>
/// <param name="ConfigText">設定テキスト</param>
/// <param name="ConfigPreview">設定内容のプレビュー</param>
public record ConfigSavedVersion(
    int Id,
    int DeviceId,
    int Version,
    string VersionLabel,
    string Source,
    string ConfigHash,
    string CreatedBy,
    string CreatedAt,
    string ConfigText,
    string ConfigPreview);
