using System;

namespace MyPA
{
    /// <summary>
    /// What a fixed block put into a slot, as flags: a slot can carry several.
    /// </summary>
    [Flags]
    public enum TaskSlotMarker
    {
        None = 0,
        Lunch = 1,
        CommuteTo = 2,
        CommuteFrom = 4,
        PreMeetingBuffer = 8,
        PostMeetingBuffer = 16,
        Checkpoint = 32,
        NightOut = 64,
        Dinner = 128,
        ShortWarning = 256,
        Warning = 512,
        NextDayCommute = 1024,
        Block = 2048,
        DayCancelled = 4096,
        Commute = 8192,
        CommuteBefore = 16384,
        Meeting = 32768,
        MeetingBefore = 65536,

        // Other names the views use for the same markers.
        Break = Lunch,
        CommuteInbound = CommuteTo,
        CommuteOutbound = CommuteFrom
    }
}
