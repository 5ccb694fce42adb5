namespace ZaltaTro.Core.Config;

/// <summary>
/// バックアップ保存操作の結果
/// </summary>
/// <param name="Id">バックアップID</param>
/// <param name="Message">結果メッセージ</param>
/// <param name="Version">バージョン番号</param>
/// <param name="Source">保存元</param>
/// <param name="Warning">警告メッセージ（無い場合は null）</param>
public record ConfigBackupResult(
    int Id,
    string Message,
    int Version,
    string Source,
    string? Warning = null);
