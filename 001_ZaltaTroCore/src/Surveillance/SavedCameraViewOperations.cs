using ZaltaTro.Core.WindowLayout;

namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Pure edits of the saved camera-view set: each returns a new value and leaves its input as it
/// was. Views are matched by their exact name.
/// </summary>
public static class SavedCameraViewOperations
{
    /// <summary>The view with that name, or null when the set holds none.</summary>
    public static SavedCameraView? Find(SavedCameraViewSet views, string name) =>
        views.Views.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// The set with <paramref name="view"/> in place of the view of the same name, keeping its
    /// position, or appended when the name is new.
    /// </summary>
    public static SavedCameraViewSet Upsert(SavedCameraViewSet views, SavedCameraView view)
    {
        var list = views.Views.ToList();
        var index = list.FindIndex(v => string.Equals(v.Name, view.Name, StringComparison.Ordinal));
        if (index >= 0)
        {
            list[index] = view;
        }
        else
        {
            list.Add(view);
        }
        return new SavedCameraViewSet(list);
    }

    /// <summary>The set without the view of that name; unchanged when there is none.</summary>
    public static SavedCameraViewSet Delete(SavedCameraViewSet views, string name) =>
        new(views.Views.Where(v => !string.Equals(v.Name, name, StringComparison.Ordinal)).ToList());

    /// <summary>
    /// The set with the view <paramref name="oldName"/> renamed in place. Its screen assignments
    /// carry the view name too, so they follow the rename.
    /// </summary>
    /// <exception cref="InvalidOperationException">No view has the old name, or another view already has the new one.</exception>
    public static SavedCameraViewSet Rename(SavedCameraViewSet views, string oldName, string newName)
    {
        var view = Find(views, oldName)
            ?? throw new InvalidOperationException($"There is no saved view named '{oldName}'.");
        if (string.Equals(oldName, newName, StringComparison.Ordinal))
        {
            return views;
        }
        if (Find(views, newName) is not null)
        {
            throw new InvalidOperationException($"A saved view named '{newName}' already exists.");
        }

        var renamed = view with
        {
            Name = newName,
            ScreenAssignments = view.ScreenAssignments?
                .Select(a => string.Equals(a.GroupKey, oldName, StringComparison.Ordinal) ? a with { GroupKey = newName } : a)
                .ToList(),
        };
        return new SavedCameraViewSet(views.Views.Select(v => ReferenceEquals(v, view) ? renamed : v).ToList());
    }

    /// <summary>
    /// The screen assignments with <paramref name="assignment"/> replacing the entry for its
    /// screen (or added when that screen had none), ordered by screen index. A view saved before
    /// screen assignments existed (null) starts from none.
    /// </summary>
    public static IReadOnlyList<VideoWallPaneRequest> MergeScreenAssignment(
        IReadOnlyList<VideoWallPaneRequest>? assignments,
        VideoWallPaneRequest assignment) =>
        (assignments ?? Array.Empty<VideoWallPaneRequest>())
            .Where(a => a.RequestedScreenIndex != assignment.RequestedScreenIndex)
            .Append(assignment)
            .OrderBy(a => a.RequestedScreenIndex)
            .ToList();
}
