namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// XmEye per-channel recording-search event-type bitmask constants — the
/// single vocabulary shared by the recording-search integer filter
/// (<see cref="INvrClient.SearchRecordingsAsync"/> /
/// <c>@selectedEventType</c>) and the <c>RelationOfTypes</c> grouping
/// mask, which are documented as the same bitmask family. One source so
/// the two call sites cannot drift.
/// (The search accepts ONE integer
/// bitmask per call; the Event Type filter is single-select, never a
/// checkbox list.)
/// </summary>
public static class NvrRecordingEventTypes
{
    /// <summary>
    /// Each value is a single bit, for example 512 is 1 shifted left 9.
    /// </summary>
    public const int MotionDetection  = 4;
    public const int FaceDetection    = 256;
    public const int CrossLine        = 512;
    public const int Intrusion        = 1024;
    public const int ObjectLeft       = 32768;
    /// <summary>
    /// The high bits exceed 16 bits, which is why the type is int and not short.
    /// </summary>
    public const int HumanBodyDetection = 2097152;
    public const int Loitering        = 8388608;
    public const int PeopleGathering  = 16777216;
    public const int QuickMoving      = 33554432;
}
