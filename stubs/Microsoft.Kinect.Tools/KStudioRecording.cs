// Stand-in for Kinect Studio's recording, part of the Microsoft.Kinect.Tools stand-in (see
// KStudio.cs). The clip it writes is a small text file of the stand-in's own, not Kinect Studio's
// format: a header line, a "stream <id> <name>" line for each selected stream, and on Stop a
// "duration <hh:mm:ss.fffffff>" line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Kinect.Tools
{
    [Flags]
    public enum KStudioRecordingFlags
    {
        AutoDiscardLongClips = 1,
        WrapInFolder = 2,
        CollectRecordingStatistics = 4,
        RecordEntireQueue = 8
    }

    public enum KStudioRecordingState
    {
        Stopped,
        Recording
    }

    public class KStudioRecording
    {
        internal const string ClipHeader = "# Kinect2Studio stand-in clip: the stand-in's own text format, not Kinect Studio's";
        internal const string StreamLine = "stream ";
        internal const string DurationLine = "duration ";

        private readonly Stopwatch clock = new Stopwatch();
        private readonly string filePath;
        private readonly List<Guid> dataTypeIds;
        private readonly uint bufferSizeMegabytes;
        private readonly KStudioRecordingFlags flags;
        private string clipPath;

        internal KStudioRecording(string filePath, List<Guid> dataTypeIds, uint bufferSizeMegabytes, KStudioRecordingFlags flags)
        {
            this.filePath = filePath;
            this.dataTypeIds = dataTypeIds;
            this.bufferSizeMegabytes = bufferSizeMegabytes;
            this.flags = flags;
        }

        public KStudioRecordingState State { get; private set; }

        public TimeSpan Duration
        {
            get { return clock.Elapsed; }
        }

        /// <summary>
        /// Megabytes the sensor has delivered for the selected streams since Start, at most the
        /// buffer size.
        /// </summary>
        public uint BufferInUseSizeMegabytes
        {
            get
            {
                long frames = (long)(clock.Elapsed.TotalSeconds * Sensor.FramesPerSecond);
                long bytes = frames * dataTypeIds.Sum(id => Sensor.FrameBytes[id]);
                return (uint)Math.Min(bytes / (1024 * 1024), bufferSizeMegabytes);
            }
        }

        /// <summary>
        /// Writes the clip: into a new file in the folder filePath (made when missing) with
        /// WrapInFolder, else into filePath itself.
        /// </summary>
        public void Start()
        {
            clipPath = filePath;
            if (flags.HasFlag(KStudioRecordingFlags.WrapInFolder))
            {
                Directory.CreateDirectory(filePath);
                clipPath = Path.Combine(filePath, DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff", CultureInfo.InvariantCulture) + ".clip");
            }
            File.WriteAllLines(clipPath, new[] { ClipHeader }.Concat(dataTypeIds.Select(id => StreamLine + id + " " + Sensor.StreamNames[id])));
            State = KStudioRecordingState.Recording;
            clock.Start();
        }

        public void Stop()
        {
            clock.Stop();
            State = KStudioRecordingState.Stopped;
            File.AppendAllLines(clipPath, new[] { DurationLine + clock.Elapsed.ToString("c", CultureInfo.InvariantCulture) });
        }
    }
}
