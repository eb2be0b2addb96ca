using Landanix.Plugin.Transfer;

namespace Landanix.Plugin.Tests;

public class MkvReaderTests
{
    // recording.mkv: ffmpeg, H.264 at 10 frames a second for 3 s, a key frame every second,
    // creation time 2026-01-02T03:04:05Z.
    [Fact]
    public void FindsTheFirstKeyFrameAndTheFrameBeforeTheLastKeyFrame()
    {
        var (start, stop) = new MkvReader().FindStartAndStopTimes(File.OpenRead(Path.Combine("Data", "recording.mkv")));

        var created = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        Assert.Equal(created, start);
        Assert.Equal(created.AddSeconds(1.9), stop);
    }
}
