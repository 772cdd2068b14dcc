/*
 * Records the selected sensor streams of a Studio client into a file and reports duration, buffer
 * usage in megabytes and a status text. When Enabled is true, a high Record copies FilePath and
 * BufferSizeInMegaBytes into fields and calls StartRecording; Stop is read only when Record is
 * low. StartRecording takes the client from the input and connects it if needed. It then builds
 * the stream selection and, if every stream is recordable and IR and Depth are paired, creates and
 * starts a recording. StopRecording ends the recording, disconnects the service and clears the
 * client.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VVVV.Nodes
{
    using VVVV.PluginInterfaces.V1;
    using VVVV.PluginInterfaces.V2;
    using VVVV.Core.Logging;
    using Microsoft.Kinect.Tools;

    [PluginInfo(Name = "Recorder", Category = "Kinect2Studio",Help = "Wrapper for KStudioRecording class", Tags = "")]
    public class Kinect2StudioRecorderNode : IPluginEvaluate
    {

        [Input("Client", IsSingle = true)]
        public ISpread<KStudioClient> FInputClient;

        [Input("EnableBody", IsSingle = true)]
        public ISpread<bool> FInputEnableBody;
        [Input("EnableBodyIndex", IsSingle = true)]
        public ISpread<bool> FInputEnableBodyIndex;
        [Input("EnableColor", IsSingle = true)]
        public ISpread<bool> FInputEnableColor;
        [Input("EnableDepth", IsSingle = true)]
        public ISpread<bool> FInputEnableDepth;
        [Input("EnableIR", IsSingle = true)]
        public ISpread<bool> FInputEnableIR;
        [Input("FilePath", IsSingle = true, StringType = StringType.Filename)]
        public ISpread<string> FInputFilePath;
        [Input("BufferSizeInMegaBytes", IsSingle = true)]
        public ISpread<uint> FInputBufferSize;
        [Input("Record", IsSingle = true)]
        public ISpread<bool> FInputRecord;
        [Input("Stop", IsSingle = true)]
        public ISpread<bool> FInputStop;

        [Input("Enabled", IsSingle = true)]
        public ISpread<bool> FInputEnabled;

        [Output("Duration",IsSingle = true)]
        public ISpread<double> FOutputDuration;

        [Output("BufferUsage", IsSingle = true)]
        public ISpread<uint> FOutputBufferUsage;

        [Output("Status", IsSingle = true)]
        public ISpread<string> FOutputStatus;

        /// <summary>
        /// Replaced from the input at each start and cleared by StopRecording.
        /// </summary>
        private KStudioClient client;
        private KStudioRecording recording;
        private string filePath = ".";
        /// <summary>
        /// These defaults apply until Record is high with the matching inputs present; 1024 is
        /// passed to CreateRecording as the buffer size.
        /// </summary>
        private uint bufferSize = 1024;
        private string status = "Idle";


        private void StartRecording(string filePath,uint bufferSize)
        {
            // A running recording is left to run, so a held Record does not start another.
            if (recording != null && recording.State == KStudioRecordingState.Recording)
            {
                status = "Recording";
                return;
            }

            // The client is read only after the running check, so a changed Client input has no
            // effect on a recording already in progress.
            if (FInputClient.SliceCount > 0)
            {
                client = FInputClient[0];
            }

            if (client == null)
            {
                   status = "Uninitialized client";
                   return;
            }

            if (!client.IsServiceConnected)
            {
                client.ConnectToService();
            }

            KStudioEventStreamSelectorCollection eventStreamSelectors = new KStudioEventStreamSelectorCollection();
            bool validStreams = true;
            List<Guid> eventStreamGuids = InitializeStreamGuids();

            // As in the player, each stream is added to the selectors whatever the check says; a
            // stream the client returns as null is added without the recordable test.
            foreach (Guid streamGuid in eventStreamGuids)
            {
                KStudioEventStream eventStream = client.GetEventStream(streamGuid, KStudioEventStreamSemanticIds.KinectDefaultSensorProducer);

                if (eventStream != null && !eventStream.IsRecordable)
                {
                    status = "Non-recordable stream: " + eventStream.Name;
                    validStreams = false;
                }

                eventStreamSelectors.Add(streamGuid);
            }

            // Example: with EnableIR and EnableColor high, the list is {Ir, UncompressedColor}.
            // The pairing check fails, Status reads "IR stream depends on Depth stream" and
            // nothing is recorded.
            validStreams = validStreams && ValidateStreams(eventStreamGuids);

            if (validStreams)
            {
                KStudioRecordingFlags recordingFlags = KStudioRecordingFlags.CollectRecordingStatistics | KStudioRecordingFlags.RecordEntireQueue;
                recording = client.CreateRecording(filePath, eventStreamSelectors, bufferSize, recordingFlags);
                status = "Recording";
                recording.Start();
            }

        }

        /// <summary>
        /// Acts only on a recording in the Recording state; it zeroes buffer usage but leaves
        /// Duration at its last value.
        /// </summary>
        private void StopRecording()
        {
            if (client == null) return;

            if (recording != null && recording.State == KStudioRecordingState.Recording)
            {
                recording.Stop();
                FOutputBufferUsage[0] = 0;
                status = "Idle";
                client.DisconnectFromService();
                client = null;
            }

        }

        public void Evaluate(int SpreadMax)
        {

            if (FInputEnabled.SliceCount > 0 && FInputEnabled[0])
            {
                // "Disabled" is restored to "Idle" on re-enable; other texts, such as an error
                // message, stay until the next start or stop changes them.
                if (status == "Disabled") status = "Idle";

                if (FInputRecord.SliceCount > 0 && FInputRecord[0])
                {
                    if (FInputFilePath.SliceCount > 0) filePath = FInputFilePath[0];
                    if (FInputBufferSize.SliceCount > 0) bufferSize = FInputBufferSize[0];

                    StartRecording(filePath, bufferSize);
                }
                else if (FInputStop.SliceCount > 0 && FInputStop[0])
                {
                    StopRecording();
                }

                // Outputs refresh only while recording, so after a stop Duration holds its last
                // value.
                if (recording != null && recording.State == KStudioRecordingState.Recording)
                {
                    FOutputBufferUsage[0] = recording.BufferInUseSizeMegabytes;
                    FOutputDuration[0] = recording.Duration.TotalSeconds;
                }
            }
            else
            {
                status = "Disabled";
            }

            FOutputStatus[0] = status;
        }

        /// <summary>
        /// Body and BodyIndex can be selected here but are not among the player's streams, and
        /// ValidateStreams sets no rule for them.
        /// </summary>
        private List<Guid> InitializeStreamGuids()
        {
            List<Guid> streamGuids = new List<Guid>();


            if (FInputEnableIR.SliceCount > 0 && FInputEnableIR[0]) streamGuids.Add(KStudioEventStreamDataTypeIds.Ir);
            if (FInputEnableDepth.SliceCount > 0 && FInputEnableDepth[0]) streamGuids.Add(KStudioEventStreamDataTypeIds.Depth);
            if (FInputEnableBody.SliceCount > 0 && FInputEnableBody[0]) streamGuids.Add(KStudioEventStreamDataTypeIds.Body);
            if (FInputEnableBodyIndex.SliceCount > 0 && FInputEnableBodyIndex[0]) streamGuids.Add(KStudioEventStreamDataTypeIds.BodyIndex);
            if (FInputEnableColor.SliceCount > 0 && FInputEnableColor[0]) streamGuids.Add(KStudioEventStreamDataTypeIds.UncompressedColor);
               

            return streamGuids;
        }

        /// <summary>
        /// Only IR and Depth are constrained, both or neither. An empty list, or one with only
        /// Body, BodyIndex or Color, passes.
        /// </summary>
        private bool ValidateStreams(IEnumerable<Guid> streamGuids)
        {
            bool valid = true;

            if (streamGuids == null)
            {
                status = "No streams enabled";
                valid = false;
            }

            if (streamGuids.Contains(KStudioEventStreamDataTypeIds.Ir) && !streamGuids.Contains(KStudioEventStreamDataTypeIds.Depth))
            {
                status = "IR stream depends on Depth stream";
                valid = false;
            }

            if (streamGuids.Contains(KStudioEventStreamDataTypeIds.Depth) && !streamGuids.Contains(KStudioEventStreamDataTypeIds.Ir))
            {
                status = "Depth stream depends on IR stream";
                valid = false;
            }


            return valid;
         
        }
    }
}
