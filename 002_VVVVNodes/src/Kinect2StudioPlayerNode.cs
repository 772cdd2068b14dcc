/*
 * Plays back a recorded file through the Studio client taken from the Client input, and reports
 * duration, loop iteration, relative time and a status text. On each evaluation with Enabled true,
 * a high Play copies FilePath and LoopCount into fields and calls StartPlayback. A high Stop calls
 * StopPlayback; if Play and Stop are both high, both run in the same evaluation. StartPlayback
 * builds a stream selection from the Enable inputs, checks each stream and the IR/Depth pairing,
 * then creates and starts a playback. The status string also serves as state: "Disabled" turns
 * back into "Idle" once Enabled returns.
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

    [PluginInfo(Name = "Player", Category = "Kinect2Studio", Help = "Wrapper for KStudioPlayback class", Tags = "kinect2, kinect studio", Author = "example-author")]
    public class Kinect2StudioPlayerNode : IPluginEvaluate
    {

        [Input("Client", IsSingle = true)]
        public ISpread<KStudioClient> FInputClient;

        [Input("EnableColor", IsSingle = true)]
        public ISpread<bool> FInputEnableColor;
        [Input("EnableDepth", IsSingle = true)]
        public ISpread<bool> FInputEnableDepth;
        [Input("EnableIR", IsSingle = true)]
        public ISpread<bool> FInputEnableIR;
        [Input("FilePath", IsSingle = true,StringType = StringType.Filename)]
        public ISpread<string> FInputFilePath;
        [Input("LoopCount", IsSingle = true)]
        public ISpread<uint> FInputLoopCount;
        [Input("Play", IsSingle = true)]
        public ISpread<bool> FInputPlay;
        [Input("Stop", IsSingle = true)]
        public ISpread<bool> FInputStop;

        [Input("Enabled", IsSingle = true)]
        public ISpread<bool> FInputEnabled;

        [Output("Duration", IsSingle = true)]
        public ISpread<double> FOutputDuration;

        [Output("LoopIteration", IsSingle = true)]
        public ISpread<uint> FOutputLoopIteration;

        [Output("RelativeTime", IsSingle = true)]
        public ISpread<double> FOutputRelativeTime;

        [Output("Status", IsSingle = true)]
        public ISpread<string> FOutputStatus;

        /// <summary>
        /// Taken from the Client input at each start and set to null by StopPlayback, so the timing
        /// outputs stop updating after a stop.
        /// </summary>
        private KStudioClient client;
        private KStudioPlayback playback;
        /// <summary>
        /// These hold the last LoopCount and FilePath seen while Play was high, so a later Play
        /// with empty inputs reuses them.
        /// </summary>
        private uint loopCount = 0;
        private string filePath = ".";
        private string status = "Idle";

        /// <summary>
        /// Called on every evaluation while Play is high; while a playback runs, repeated calls
        /// only set the status.
        /// </summary>
        private void StartPlayback(string filePath, uint loopCount )
        {
            if (FInputClient.SliceCount > 0)
            {
                client = FInputClient[0];
            }

            if (client == null)
            {
                status = "Uninitialized client";
                return;
            }

            // The service is connected here when needed, since StopPlayback disconnects it.
            if (!client.IsServiceConnected)
            {
                client.ConnectToService();
            }

            // A paused playback is resumed and a playing one left to run; only after a stopped one,
            // or none, is a new playback created and started.
            if (playback != null && playback.State == KStudioPlaybackState.Paused)
            {
                playback.Resume();
                status = "Playing";
            }
            else if (playback != null && playback.State == KStudioPlaybackState.Playing)
            {
                status = "Playing";
            }
            else
            {
                KStudioEventStreamSelectorCollection eventStreamSelectors = new KStudioEventStreamSelectorCollection();
                bool validStreams = true;
                List<Guid> eventStreamGuids = InitializeStreamGuids();

                // Every requested stream is added to the selectors even when it fails the check,
                // and a stream the client returns as null is added unchecked. A failed check only
                // blocks creation, through validStreams.
                foreach (Guid streamGuid in eventStreamGuids)
                {
                    KStudioEventStream eventStream = client.GetEventStream(streamGuid, KStudioEventStreamSemanticIds.KinectDefaultSensorProducer);

                    if (eventStream != null && !eventStream.IsPlaybackable)
                    {
                        status = "Non-playbackable stream: " + eventStream.DataTypeName;
                        validStreams = false;
                    }

                    eventStreamSelectors.Add(streamGuid);
                }

                // Example: with only EnableDepth high, the list is {Depth}. ValidateStreams fails
                // on the missing IR stream, so no playback is created and Status reads "Depth
                // stream depends on IR stream".
                validStreams = validStreams && ValidateStreams(eventStreamGuids);

                if (validStreams)
                {
                    KStudioPlaybackFlags playbackFlags = KStudioPlaybackFlags.QueueFullPlayback;
                    KStudioPlayback stopped = playback;
                    playback = client.CreatePlayback(filePath, eventStreamSelectors, playbackFlags);
                    // The stopped playback that the new one replaces is released.
                    if (stopped != null) stopped.Dispose();
                    status = "Playing";
                    playback.LoopCount = loopCount;
                    playback.Start();
                }
            }
            

        }

        /// <summary>
        /// Pauses only a playback that is playing; in any other state the status is left unchanged.
        /// </summary>
        private void PausePlayback()
        {
            if (client == null) return;

            if (playback != null && playback.State == KStudioPlaybackState.Playing)
            {
                playback.Pause();
                status = "Paused";
            }

        }

        /// <summary>
        /// Advances one step only while the playback is paused.
        /// </summary>
        private void StepOnce()
        {
            if (client == null) return;

            if (playback != null && playback.State == KStudioPlaybackState.Paused)
            {
                playback.StepOnce();
                status = "Paused";
            }

        }

        /// <summary>
        /// Stops a playing or paused playback, disconnects the service, clears the client and
        /// zeroes the loop and time outputs. The playback object stays in its field and is disposed
        /// when StartPlayback replaces it.
        /// </summary>
        private void StopPlayback()
        {
            if (client == null) return;

            if (playback != null && (playback.State == KStudioPlaybackState.Playing || playback.State == KStudioPlaybackState.Paused))
            {
                playback.Stop();
                client.DisconnectFromService();
                client = null;
                FOutputLoopIteration[0] = 0;
                FOutputRelativeTime[0] = 0.0;
                status = "Idle";
            }
        }

        public void Evaluate(int SpreadMax)
        {

            if (FInputEnabled.SliceCount > 0 && FInputEnabled[0])
            {
                if (status == "Disabled") status = "Idle";

                //Setup
                if (FInputPlay.SliceCount > 0 && FInputPlay[0])
                {
                    if (FInputFilePath.SliceCount > 0) filePath = FInputFilePath[0];
                    if (FInputLoopCount.SliceCount > 0) loopCount = FInputLoopCount[0];

                    StartPlayback(filePath, loopCount);
                }

                if (FInputStop.SliceCount > 0 && FInputStop[0])
                {
                    StopPlayback();
                }

                // Timing outputs are read only while the client is set and connected, which is not
                // the case after StopPlayback, so loop and time keep the zeros written there.
                if (playback != null)
                {
                    if (client != null && client.IsServiceConnected)
                    {
                        FOutputDuration[0] = playback.Duration.TotalSeconds;
                        FOutputLoopIteration[0] = playback.CurrentLoopIteration;
                        FOutputRelativeTime[0] = playback.CurrentRelativeTime.TotalSeconds;
                    }

                    // A playback that reached Stopped without StopPlayback also returns the status
                    // to Idle.
                    if (playback.State == KStudioPlaybackState.Stopped)
                    {
                        status = "Idle";
                    }
                }
            }
            else
            {
                status = "Disabled";
            }


            FOutputStatus[0] = status;
        }

        /// <summary>
        /// The list is built in the order IR, Depth, Color; it is empty when no Enable input is
        /// high.
        /// </summary>
        private List<Guid> InitializeStreamGuids()
        {
            List<Guid> streamGuids = new List<Guid>();


            if (FInputEnableIR.SliceCount > 0 && FInputEnableIR[0]) streamGuids.Add(KStudioEventStreamDataTypeIds.Ir);
            if (FInputEnableDepth.SliceCount > 0 && FInputEnableDepth[0]) streamGuids.Add(KStudioEventStreamDataTypeIds.Depth);
            if (FInputEnableColor.SliceCount > 0 && FInputEnableColor[0]) streamGuids.Add(KStudioEventStreamDataTypeIds.UncompressedColor);

            return streamGuids;
        }

        /// <summary>
        /// IR and Depth must be enabled together or not at all, and Color has no rule. An empty
        /// list passes every check. At most one pairing check can fail, so status holds at most one
        /// message from here.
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
