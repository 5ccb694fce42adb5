namespace ZaltaTro.Core.Surveillance;

/// <summary>
/// Per-channel recording-schedule arming type, matching XmEye's
/// <c>EnableEx</c> element bitmask. A channel can carry a weekly schedule
/// (<see cref="Schedule"/>) or motion-triggered recording
/// (<see cref="MotionDetection"/>); the remaining flags combine those with
/// alarm input, or express the "no plan" / event cases.
/// </summary>
public enum NvrArmingType
{
    /// <summary>
    /// Values are the device's EnableEx wire codes; 6 to 9 are not defined here.
    /// </summary>
    Schedule          = 0,
    MotionDetection   = 1,
    Alarm             = 2,
    MotionAndAlarm    = 3,
    MotionOrAlarm     = 4,
    NoPlan            = 5,
    /// <summary>
    /// Event jumps to 10, so do not treat the values as contiguous.
    /// </summary>
    Event             = 10,
}
