namespace ZaltaTro.Core.Recording.Bookmarks;

/// <summary>
/// A timeline bookmark as the pure core sees it. File layout, URL rendering and idempotent schema initialisation are owned by
/// <see cref="BookmarkStore"/>; the joined query that produces these rows is owned by <see cref="Clips.ClipCatalog.ListBookmarksAsync"/>.
/// </summary>
/// <param name="Id">Primary key in <c>RecordingsCatalog.db</c>.</param>
/// <param name="ClipPath">The clip's path exactly as <see cref="Clips.ClipInfo"/> reports it, so the two can be joined without re-normalising.</param>
/// <param name="CameraId">Denormalised from the clip's folder; the timeline filters on it without an extra join.</param>
/// <param name="OffsetSeconds">Seconds into the clip, relative to its own start.</param>
/// <param name="Label">Short caption; the timeline shows it as the marker's tooltip.</param>
/// <param name="Note">Free-form longer text shown under the label when the user opens the marker.</param>
/// <param name="CreatedAtUtc">UTC instant the bookmark was added, so hydrators can sort them in insertion order without a second pass.</param>
public record Bookmark(long Id, string ClipPath, string CameraId, double OffsetSeconds, string Label, string Note, DateTime CreatedAtUtc);
