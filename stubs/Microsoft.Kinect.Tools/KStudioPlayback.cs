// Stand-in for Kinect Studio's playback, part of the Microsoft.Kinect.Tools stand-in (see
// KStudio.cs): it reads the stand-in's own text clips written by KStudioRecording and plays them
// on the clock, with no threads; the state is worked out whenever it is read.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Kinect.Tools
{
    [Flags]
    public enum KStudioPlaybackFlags
    {
        Pause = 1,
        QueueFullPlayback = 2
    }

    public enum KStudioPlaybackState
    {
        Stopped,
        Playing,
        Paused
    }

    public class KStudioPlayback : IDisposable
    {
        private static readonly TimeSpan FrameTime = TimeSpan.FromSeconds(1.0 / Sensor.FramesPerSecond);

        private readonly Stopwatch clock = new Stopwatch();
        private TimeSpan stepped;
        private KStudioPlaybackState state;

        /// <summary>
        /// Reads the clip; a missing file, or a selected stream that the clip lacks, throws.
        /// </summary>
        internal KStudioPlayback(string filePath, List<Guid> dataTypeIds)
        {
            string[] clip = File.ReadAllLines(filePath);
            foreach (Guid id in dataTypeIds)
            {
                if (!clip.Any(line => line.StartsWith(KStudioRecording.StreamLine + id)))
                {
                    throw new InvalidDataException("The clip " + filePath + " has no " + Sensor.StreamNames[id] + " stream");
                }
            }
            string duration = clip.FirstOrDefault(line => line.StartsWith(KStudioRecording.DurationLine));
            if (duration != null)
            {
                Duration = TimeSpan.ParseExact(duration.Substring(KStudioRecording.DurationLine.Length), "c", CultureInfo.InvariantCulture);
            }
        }

        public TimeSpan Duration { get; }

        /// <summary>
        /// How many times the clip is played again after the first pass.
        /// </summary>
        public uint LoopCount { get; set; }

        public KStudioPlaybackState State
        {
            get
            {
                if (state == KStudioPlaybackState.Playing && Played >= Length)
                {
                    Stop();
                }
                return state;
            }
        }

        public uint CurrentLoopIteration
        {
            get { return LoopIteration(Played); }
        }

        public TimeSpan CurrentRelativeTime
        {
            get
            {
                TimeSpan played = Played;
                return played - Duration * LoopIteration(played);
            }
        }

        /// <summary>
        /// All passes together: the clip played LoopCount + 1 times.
        /// </summary>
        private TimeSpan Length
        {
            get { return TimeSpan.FromTicks(Duration.Ticks * (LoopCount + 1L)); }
        }

        /// <summary>
        /// The time played over all passes, at most Length.
        /// </summary>
        private TimeSpan Played
        {
            get
            {
                TimeSpan played = clock.Elapsed + stepped;
                return played < Length ? played : Length;
            }
        }

        private uint LoopIteration(TimeSpan played)
        {
            return Duration > TimeSpan.Zero ? (uint)Math.Min(played.Ticks / Duration.Ticks, LoopCount) : 0;
        }

        public void Start()
        {
            state = KStudioPlaybackState.Playing;
            clock.Start();
        }

        public void Pause()
        {
            clock.Stop();
            state = KStudioPlaybackState.Paused;
        }

        public void Resume()
        {
            state = KStudioPlaybackState.Playing;
            clock.Start();
        }

        /// <summary>
        /// Moves a paused playback on by one frame.
        /// </summary>
        public void StepOnce()
        {
            stepped += FrameTime;
        }

        public void Stop()
        {
            clock.Stop();
            state = KStudioPlaybackState.Stopped;
        }

        /// <summary>
        /// Releases the playback: it plays no more.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
