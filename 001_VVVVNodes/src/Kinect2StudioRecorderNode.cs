/*
 * Records the selected Kinect sensor streams to a directory through a KStudioClient taken from the
 * Client pin. While Enabled is true and Record is held, each Evaluate latches the path and buffer
 * size and calls StartRecording, which validates the stream selection and starts a recording. Stop
 * is honoured only in frames where Record is false; it ends the recording and disconnects the
 * client. While a recording runs, every frame publishes its buffer usage and duration. The client,
 * recording and status fields persist between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Utils.VMath;

using Microsoft.Kinect.Tools;

namespace VVVV.Nodes
{
    [PluginInfo(Name = "Recorder",
                Category = "Kinect2Studio",
                Help = "Wrapper for KStudioRecording class",
                Tags = "")]
    public class Kinect2StudioRecorderNode : IPluginEvaluate
    {
        #region Fields & Pins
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

        [Input("FilePath", IsSingle = true, StringType = StringType.Directory)]
        public ISpread<string> FInputFilePath;

        [Input("BufferSizeInMegaBytes", IsSingle = true)]
        public ISpread<uint> FInputBufferSize;

        [Input("Record", IsSingle = true)]
        public ISpread<bool> FInputRecord;

        [Input("Stop", IsSingle = true)]
        public ISpread<bool> FInputStop;

        [Input("Enabled", IsSingle = true)]
        public ISpread<bool> FInputEnabled;

        [Output("Duration", IsSingle = true)]
        public ISpread<double> FOutputDuration;

        [Output("BufferUsage", IsSingle = true)]
        public ISpread<uint> FOutputBufferUsage;

        [Output("Status", IsSingle = true)]
        public ISpread<String> FOutputStatus;
        #endregion fields & pins

        /// <summary>
        /// Taken from the pin at each start attempt and set to null by StopRecording after
        /// disconnecting.
        /// </summary>
        KStudioClient client;
        /// <summary>
        /// Kept after a stop, so Evaluate still tests it but publishes nothing once its state
        /// leaves Recording.
        /// </summary>
        KStudioRecording recording;

        string filePath = ".";
        /// <summary>
        /// Used when the buffer size pin has no slices; afterwards it keeps the last pin value.
        /// </summary>
        uint bufferSize = 1024;

        string status = "Idle";        

        void StartRecording(string filePath, uint bufferSize)
        {
            // A running recording is left to run, so a held Record does not start another.
            if (recording != null && recording.State == KStudioRecordingState.Recording)
            {
                status = "Recording";
                return;
            }

            // Read only after the running check above, so a change on the Client pin during a
            // recording takes effect at the next start.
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

            KStudioEventStreamSelectorCollection eventStreams = new KStudioEventStreamSelectorCollection();
            bool enabled = true;

            List<Guid> streamGuidList = InitializeStreamGuids();
            foreach (var streamGuid in streamGuidList)
            {
                // A null result, for a stream the service does not return, is still added; only an
                // existing non-recordable stream blocks the start.
                var stream = client.GetEventStream(streamGuid, KStudioEventStreamSemanticIds.KinectDefaultSensorProducer);
                if (stream != null && !stream.IsRecordable)
                {
                    status = "Non-recordable stream: " + stream.Name;
                    enabled = false;
                }
                eventStreams.Add(streamGuid);
            }

            // The pairing is checked only when every stream is recordable, so the non-recordable
            // status message is kept.
            enabled = enabled && ValidateStreams(streamGuidList);

            if (enabled)
            {
                // The flags are fixed; only the path, the streams and the buffer size come from
                // the pins.
                var recordingFlags = KStudioRecordingFlags.AutoDiscardLongClips
                                     | KStudioRecordingFlags.WrapInFolder;
                recording = client.CreateRecording(filePath, eventStreams, bufferSize, recordingFlags);
                status = "Recording";

                recording.Start();
            }
        }

        void StopRecording()
        {
            if (client != null && recording != null
                && recording.State == KStudioRecordingState.Recording)
            {
                // Buffer usage is zeroed because Evaluate stops refreshing it once the state is
                // not Recording; Duration keeps its last value.
                recording.Stop();

                FOutputBufferUsage[0] = 0;
                status = "Idle";

                // The client is disconnected and released, so the next Record takes a client from
                // the pin and reconnects it.
                client.DisconnectFromService();
                client = null;
            }
        }

        public void Evaluate(int SpreadMax)
        {
            if (FInputEnabled.SliceCount > 0 && FInputEnabled[0])
            {
                if (status == "Disabled")
                {
                    status = "Idle";
                }

                // Record is level-triggered: each frame it is true, StartRecording runs and starts a
                // recording unless one is running.
                if (FInputRecord.SliceCount > 0 && FInputRecord[0])
                {
                    if (FInputFilePath.SliceCount > 0)
                    {
                        filePath = FInputFilePath[0];
                    }

                    if (FInputBufferSize.SliceCount > 0)
                    {
                        bufferSize = FInputBufferSize[0];
                    }

                    StartRecording(filePath, bufferSize);                    
                }
                else
                {
                    // Stop sits in the else branch, so it is ignored while Record is held; Record
                    // must be released before Stop acts.
                    if (FInputStop.SliceCount > 0 && FInputStop[0])
                    {
                        StopRecording();
                    }
                }

			    if (recording != null)
                {
                    if (recording.State == KStudioRecordingState.Recording)
                    {
			            FOutputBufferUsage[0] = recording.BufferInUseSizeMegabytes;
			            FOutputDuration[0] = recording.Duration.TotalSeconds;
                    }
                }
            }
            else
            {
                // Disabling only changes the status; a running recording keeps going, and its
                // outputs stop updating until the node is enabled again.
                status = "Disabled";
            }
            FOutputStatus[0] = status;
        }

        /// <summary>
        /// Builds the list in the order IR, Depth, Body, BodyIndex, Color. An empty list passes
        /// ValidateStreams.
        /// </summary>
        private List<Guid> InitializeStreamGuids()
        {
            var streamGuids = new List<Guid>();

            if (FInputEnableIR.SliceCount > 0 && FInputEnableIR[0])
            {
                streamGuids.Add(KStudioEventStreamDataTypeIds.Ir);
            }

            if (FInputEnableDepth.SliceCount > 0 && FInputEnableDepth[0])
            {
                streamGuids.Add(KStudioEventStreamDataTypeIds.Depth);
            }
            
            if (FInputEnableBody.SliceCount > 0 && FInputEnableBody[0]) 
            {
                streamGuids.Add(KStudioEventStreamDataTypeIds.Body);   
            }
            
            if (FInputEnableBodyIndex.SliceCount > 0 && FInputEnableBodyIndex[0])
            {
                streamGuids.Add(KStudioEventStreamDataTypeIds.BodyIndex);
            }
            
            if (FInputEnableColor.SliceCount > 0 && FInputEnableColor[0])
            {
                streamGuids.Add(KStudioEventStreamDataTypeIds.UncompressedColor);
            }
            
            return streamGuids;
        }        
        
        /// <summary>
        /// Requires IR and Depth as a pair, while Body, BodyIndex and Color have no constraint. For
        /// example, {Depth, Body} fails with the Depth message and {Ir, Depth, UncompressedColor}
        /// passes.
        /// </summary>
        private bool ValidateStreams(IEnumerable<Guid> streamGuids)
        {
            bool enabled = true;
            if (streamGuids == null)
            {
                status = "No streams enabled";
                enabled = false;
            }

            if (streamGuids.Contains(KStudioEventStreamDataTypeIds.Ir)
                && !streamGuids.Contains(KStudioEventStreamDataTypeIds.Depth))
            {
                status = "IR stream depends on Depth stream";
                enabled = false;
            }

            if (streamGuids.Contains(KStudioEventStreamDataTypeIds.Depth)
                && !streamGuids.Contains(KStudioEventStreamDataTypeIds.Ir))
            {
                status = "Depth stream depends on IR stream";
                enabled = false;
            }            
            return enabled;
        }
    }
}
