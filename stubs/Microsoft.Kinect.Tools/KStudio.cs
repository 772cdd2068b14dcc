// Stand-in for the Kinect Studio client library (Microsoft.Kinect.Tools) together with the Kinect
// service and sensor behind it, which no registry serves and this machine does not have: only the
// members that the Kinect2Studio nodes call, written from those nodes. Plainly and with no
// threads, the stand-in sensor delivers 30 frames a second of each selected stream, and clips are
// small text files of the stand-in's own (see KStudioRecording), not Kinect Studio's format.
using System;
using System.Collections.Generic;

namespace Microsoft.Kinect.Tools
{
    [Flags]
    public enum KStudioClientFlags
    {
        ProcessNotifications = 1
    }

    public static class KStudio
    {
        public static KStudioClient CreateClient(KStudioClientFlags flags)
        {
            return new KStudioClient();
        }
    }

    /// <summary>
    /// A client of the stand-in Kinect service: not connected until ConnectToService.
    /// </summary>
    public class KStudioClient
    {
        internal KStudioClient()
        {
        }

        public bool IsServiceConnected { get; private set; }

        public void ConnectToService()
        {
            IsServiceConnected = true;
        }

        public void DisconnectFromService()
        {
            IsServiceConnected = false;
        }

        /// <summary>
        /// The sensor's stream of the data type, or null for a data type the sensor lacks.
        /// </summary>
        public KStudioEventStream GetEventStream(Guid dataTypeId, Guid semanticId)
        {
            string name;
            if (!Sensor.StreamNames.TryGetValue(dataTypeId, out name))
            {
                return null;
            }
            return new KStudioEventStream(name);
        }

        public KStudioRecording CreateRecording(string filePath, KStudioEventStreamSelectorCollection streamSelectorCollection, uint bufferSizeMegabytes, KStudioRecordingFlags flags)
        {
            return new KStudioRecording(filePath, streamSelectorCollection.DataTypeIds, bufferSizeMegabytes, flags);
        }

        public KStudioPlayback CreatePlayback(string filePath, KStudioEventStreamSelectorCollection streamSelectorCollection, KStudioPlaybackFlags flags)
        {
            return new KStudioPlayback(filePath, streamSelectorCollection.DataTypeIds);
        }
    }

    /// <summary>
    /// One stream of the sensor; every stream of the stand-in sensor can be recorded and played back.
    /// </summary>
    public class KStudioEventStream
    {
        internal KStudioEventStream(string name)
        {
            Name = "Sensor " + name;
            DataTypeName = name;
        }

        public string Name { get; }
        public string DataTypeName { get; }
        public bool IsRecordable { get { return true; } }
        public bool IsPlaybackable { get { return true; } }
    }

    /// <summary>
    /// The data types of the streams chosen for a recording or playback.
    /// </summary>
    public class KStudioEventStreamSelectorCollection
    {
        internal readonly List<Guid> DataTypeIds = new List<Guid>();

        public void Add(Guid dataTypeId)
        {
            DataTypeIds.Add(dataTypeId);
        }
    }

    public static class KStudioEventStreamDataTypeIds
    {
        public static readonly Guid Ir = new Guid("d6f16d33-066a-4696-bcdc-1d1baef76b78");
        public static readonly Guid Depth = new Guid("699006b4-1f7c-4b5d-a784-325cd953264b");
        public static readonly Guid UncompressedColor = new Guid("2c87e1c9-902f-43dc-9c5f-8eadfbe4b66a");
        public static readonly Guid Body = new Guid("54e19859-ef47-42a8-b8a2-f338bd8a4b82");
        public static readonly Guid BodyIndex = new Guid("4a69fcb9-2cdf-4bbe-9f2f-b4d30a54d513");
    }

    public static class KStudioEventStreamSemanticIds
    {
        public static readonly Guid KinectDefaultSensorProducer = new Guid("6198f0b4-65cb-4eed-a10f-2d63144271cd");
    }

    /// <summary>
    /// The stand-in sensor: its streams and the bytes of one frame of each at the Kinect v2 frame
    /// sizes (512 x 424 depth and IR at 2 bytes a pixel, body index at 1, 1920 x 1080 color at
    /// 2 bytes a pixel, 6 bodies of 25 joints at 32 bytes each).
    /// </summary>
    internal static class Sensor
    {
        internal const int FramesPerSecond = 30;

        internal static readonly Dictionary<Guid, string> StreamNames = new Dictionary<Guid, string>
        {
            { KStudioEventStreamDataTypeIds.Ir, "IR" },
            { KStudioEventStreamDataTypeIds.Depth, "Depth" },
            { KStudioEventStreamDataTypeIds.UncompressedColor, "Uncompressed Color" },
            { KStudioEventStreamDataTypeIds.Body, "Body" },
            { KStudioEventStreamDataTypeIds.BodyIndex, "Body Index" }
        };

        internal static readonly Dictionary<Guid, long> FrameBytes = new Dictionary<Guid, long>
        {
            { KStudioEventStreamDataTypeIds.Ir, 512 * 424 * 2 },
            { KStudioEventStreamDataTypeIds.Depth, 512 * 424 * 2 },
            { KStudioEventStreamDataTypeIds.UncompressedColor, 1920 * 1080 * 2 },
            { KStudioEventStreamDataTypeIds.Body, 6 * 25 * 32 },
            { KStudioEventStreamDataTypeIds.BodyIndex, 512 * 424 }
        };
    }
}
