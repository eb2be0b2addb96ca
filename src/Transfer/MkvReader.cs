/*
 * Reads a Matroska stream and returns when its recording starts and stops. The start is the
 * timestamp of the first sample that is a sync point, and the stop is the timestamp of the sample
 * just before the last sync point. Frames that are not samples are skipped, and both times stay
 * DateTime.MinValue when no sync sample is found.
 */
using Axis.MediaStreaming;
using Axis.MediaStreaming.Containers.Matroska;

namespace Landanix.Plugin.Transfer;

internal class MkvReader
{
    private readonly MatroskaStreamReader matroskaStreamReader;

    public MkvReader()
    {
        matroskaStreamReader = new MatroskaStreamReader(default(DirectShowMediaSubtype), DirectShowMediaSubtype.H264, true);
    }

    public (DateTime startTime, DateTime stopTime) FindStartAndStopTimes(Stream stream)
    {
        var input = new SourceReadFilter(stream.Read, null, stream.Dispose);
        // Each call replaces the Input of the single reader held by this instance.
        matroskaStreamReader.Input = new BufferingDataSpanReader(0) {Input = input};
        return FindRecordingTimes(matroskaStreamReader);
    }

    private static (DateTime startTime, DateTime stopTime) FindRecordingTimes(MatroskaStreamReader matroskaStreamReader)
    {
        var lastPacket = DateTime.MinValue;
        var startTime = DateTime.MinValue;
        var stopTime = DateTime.MinValue;
        matroskaStreamReader.Start();
        var mediaFrame = matroskaStreamReader.Read();
        while (mediaFrame.MajorFormat != MajorFormat.EndOfStream)
        {
            if (mediaFrame.MajorFormat != MajorFormat.Sample)
            {
                mediaFrame = matroskaStreamReader.Read();
                continue;
            }

            // Seeded with the first sample's time, so if that sample is a sync point, stopTime is
            // set to its own timestamp.
            if (lastPacket == DateTime.MinValue)
            {
                lastPacket = mediaFrame.StartTime;
            }

            // Example: samples at t1 (sync), t2, t3, t4 (sync), t5 give a start of t1, and at t4
            // stopTime becomes t3, so (t1, t3) is returned; t4 and t5 are left out.
            if (mediaFrame.IsSyncPoint)
            {
                // Start time is the time of the first sync point
                if (startTime == DateTime.MinValue)
                {
                    startTime = mediaFrame.StartTime;
                }

                // Sync point indicates a complete recording
                stopTime = lastPacket;
            }

            lastPacket = mediaFrame.StartTime;
            mediaFrame = matroskaStreamReader.Read();
        }

        return (startTime, stopTime);
    }
}
