/*
 * Plain display row for one local recording file, with preformatted time and size text.
 */
namespace ZaltaTro.App.Windows;

public class LocalRecordingRow
{
    public required string FullPath { get; init; }
    public required string FileName { get; init; }
    public required string LastWriteTimeText { get; init; }
    public required string SizeText { get; init; }
}
