/*
 * Tests the record-schedule path. NvrClient fetches and saves a channel's schedule through the
 * cloud. NvrWeekPlanCodec turns the raw WeekPlan JSON into days of minute-based segments,
 * validates an edited plan, and patches it back into the raw JSON. The round-trip test checks that
 * fields the model lacks survive the patch, and the other tests pin the codec's validation
 * messages.
 */
using System.Text.Json;
using ZaltaTro.Core.Surveillance;
using ZaltaTro.Tests.Support;

namespace ZaltaTro.Tests.Surveillance;

public class NvrSettingsTests
{
    /// <summary>
    /// Includes fields the model lacks (Vendor, a segment's Extra) and an End with seconds, to show
    /// what the patch keeps and how times are read.
    /// </summary>
    private const string Schedule = """
        {"Response":{"Data":{"Enabled":1,"RecordRule":{"PreRecordTime":5,"PostRecordTime":45},
          "WeekPlan":{"Enabled":1,"Num":2,"Vendor":"x","Days":[
            {"ID":1,"Num":1,"TimeSectionInfos":[{"Begin":"08:00:00","End":"18:00:30","ArmingType":1,"Extra":"keep"}]},
            {"ID":8,"Num":0,"TimeSectionInfos":[]}]}}}}
        """;

    [Fact]
    public async Task A_channels_record_schedule_is_edited_and_written_back_keeping_what_the_form_does_not_model()
    {
        var cloud = new FakeCloud()
            .OnJson("GET", "/api/nvr/7/channels/2/record-schedule", Schedule)
            .OnJson("PUT", "/api/nvr/7/channels/2/record-schedule", """{"Response":{"Data":{}}}""");
        var nvr = new NvrClient(cloud.Client());

        // As the schedule window does: parse, edit Monday, validate, patch the fetched plan, save.
        var schedule = await nvr.GetRecordScheduleAsync(7, 2);
        Assert.True(NvrWeekPlanCodec.TryParse(schedule.WeekPlanRaw, out var plan, out _));
        var edited = plan! with
        {
            // Segments count minutes from midnight, so 7*60 = 420 is 07:00:00 and 24*60 = 1440 is
            // written as 24:00:00. Day index 0 is replaced and index 1 is kept.
            Days = [new NvrWeekPlanDay(1, [new(0, 7 * 60, (int)NvrArmingType.Schedule), new(7 * 60, 24 * 60, (int)NvrArmingType.MotionOrAlarm)]), plan.Days[1]],
        };
        Assert.Empty(NvrWeekPlanCodec.Validate(edited));
        // Patch merges the edit into the raw JSON fetched earlier rather than replacing it.
        await nvr.SetRecordScheduleAsync(7, 2, schedule with { PostRecordSeconds = 30, WeekPlanRaw = NvrWeekPlanCodec.Patch(schedule.WeekPlanRaw!.Value, edited) });

        Assert.Equal((true, 5, 45), (schedule.Enabled, schedule.PreRecordSeconds, schedule.PostRecordSeconds));
        // 08:00:00 reads as 480 and 18:00:30 as 1080, with the seconds dropped.
        Assert.Equal(new NvrWeekPlanSegment(480, 1080, 1), plan.Days[0].Segments[0]);
        var sent = JsonDocument.Parse(cloud.Requests[1].Body).RootElement;
        Assert.Equal(1, sent.GetProperty("Enabled").GetInt32());
        Assert.Equal(30, sent.GetProperty("RecordRule").GetProperty("PostRecordTime").GetInt32());
        var week = sent.GetProperty("WeekPlan");
        Assert.Equal("x", week.GetProperty("Vendor").GetString());
        var monday = week.GetProperty("Days")[0];
        // Num is recomputed from the new segment count (2), and the arming types are written as 0
        // for Schedule and 4 for MotionOrAlarm.
        Assert.Equal(2, monday.GetProperty("Num").GetInt32());
        // Extra stays on the first segment, which takes the original one's place, while the added
        // second segment has none.
        Assert.Equal("""[{"Begin":"00:00:00","End":"07:00:00","ArmingType":0,"Extra":"keep"},{"Begin":"07:00:00","End":"24:00:00","ArmingType":4}]""",
            monday.GetProperty("TimeSectionInfos").GetRawText());
    }

    [Theory]
    [InlineData(9, 0, 60, 0, "day ID 9 is outside 1..8")]
    [InlineData(1, 600, 600, 0, "does not end after it begins")]
    [InlineData(1, 0, 1500, 0, "time outside 00:00:00..24:00:00")]
    [InlineData(1, 0, 60, 6, "ArmingType 6 is not one of")]
    public void A_plan_the_device_would_refuse_is_caught_before_saving(int day, int begin, int end, int arming, string problem)
    {
        // Each plan has a single segment so that it raises only its own problem; 1500 minutes is
        // past 1440.
        var plan = new NvrWeekPlan(true, [new NvrWeekPlanDay(day, [new NvrWeekPlanSegment(begin, end, arming)])]);

        Assert.Contains(NvrWeekPlanCodec.Validate(plan), p => p.Contains(problem));
    }

    [Fact]
    public void Overlapping_segments_and_too_many_in_a_day_are_refused()
    {
        var overlap = new NvrWeekPlan(null, [new NvrWeekPlanDay(2, [new(60, 180, 0), new(120, 240, 1)])]);
        var crowded = new NvrWeekPlan(null, [new NvrWeekPlanDay(3, Enumerable.Range(0, 9).Select(i => new NvrWeekPlanSegment(i * 60, i * 60 + 30, 0)).ToList())]);

        // The overlap message shows both segments in hh:mm:ss: 60-180 and 120-240 minutes.
        Assert.Equal("day 2: 01:00:00-03:00:00 overlaps 02:00:00-04:00:00", Assert.Single(NvrWeekPlanCodec.Validate(overlap)));
        Assert.Equal("day 3 has 9 segments, device maximum is 8", Assert.Single(NvrWeekPlanCodec.Validate(crowded)));
        var outOfDay = new NvrWeekPlan(null, [new NvrWeekPlanDay(1, [new(0, 1500, 0), new(60, 120, 0)])]);
        // The out-of-range segment yields only the range error, with no overlap reported, even
        // though 60-120 lies inside 0-1500.
        Assert.Equal("day 1: time outside 00:00:00..24:00:00", Assert.Single(NvrWeekPlanCodec.Validate(outOfDay)));
        // TryParse rejects hours past 24 and names the bad field and its value in the error.
        Assert.False(NvrWeekPlanCodec.TryParse(JsonDocument.Parse("""{"Days":[{"ID":1,"TimeSectionInfos":[{"Begin":"25:00:00","End":"26:00:00","ArmingType":0}]}]}""").RootElement, out _, out var error));
        Assert.Contains("Begin is not hh:mm:ss (25:00:00)", error);
    }
}
