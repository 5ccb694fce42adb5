using ZaltaTro.Core.Surveillance;

namespace ZaltaTro.Core.WindowLayout;

/// <summary>The result of planning the Video Wall's remembered layout for open.</summary>
/// <param name="Requests">One request per slot whose saved view still exists.</param>
/// <param name="ScreensWithMissingView">Slots whose saved view could not be found.</param>
public record VideoWallSettingsPlanResult(
    IReadOnlyList<VideoWallPaneRequest> Requests,
    IReadOnlyList<int> ScreensWithMissingView);

/// <summary>
/// Turns the Video Wall's remembered per-slot view names into pane requests,
/// resolving each view name against the persisted view set.
/// </summary>
/// <remarks>
/// <para>
/// The persistence seam: slot-to-view <i>selection</i> is machine-local UI
/// state, but a view's camera membership is a <i>shared</i> resource
/// (<c>User/config.json</c>, server-synced). So a remembered view that has
/// since been deleted must degrade to "empty slot", never an error; such a
/// slot is reported in <see cref="VideoWallSettingsPlanResult.ScreensWithMissingView"/>.
/// </para>
/// <para>
/// Pure and stateless: both inputs are supplied by the caller, which owns the
/// shared file.
/// </para>
/// </remarks>
public static class VideoWallSettingsPlanBuilder
{
    /// <summary>
    /// Assignments are processed in input order, so requests and missing slots keep the caller's
    /// slot order. A slot whose view name is blank produces neither a request nor a missing entry.
    /// </summary>
    public static VideoWallSettingsPlanResult BuildRequests(
        IReadOnlyList<ScreenCameraGroupAssignment> assignments,
        SavedCameraViewSet views)
    {
        ArgumentNullException.ThrowIfNull(assignments);
        ArgumentNullException.ThrowIfNull(views);

        var requests = new List<VideoWallPaneRequest>();
        var missing = new List<int>();
        foreach (ScreenCameraGroupAssignment assignment in assignments)
        {
            // A null entry throws rather than being skipped, so one bad element fails the whole
            // plan instead of silently dropping a slot.
            ArgumentNullException.ThrowIfNull(assignment);
            // An unset slot is simply not remembered.
            if (string.IsNullOrWhiteSpace(assignment.ViewName))
            {
                continue;
            }

            // A lookup that finds nothing means the view was deleted from the shared set. The slot
            // is reported and left empty instead of throwing.
            var found = SavedCameraViewOperations.Find(views, assignment.ViewName);
            if (found is null)
            {
                missing.Add(assignment.ScreenIndex);
                continue;
            }

            // The request carries the found view's own name and camera ids rather than the
            // remembered name, so the pane reflects the current membership of the view.
            requests.Add(new VideoWallPaneRequest(found.Name, found.CameraIds, assignment.ScreenIndex));
        }

        return new VideoWallSettingsPlanResult(requests, missing);
    }
}
