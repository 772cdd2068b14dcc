/*
 * Plays back a recorded Kinect Studio file through a KStudioClient taken from the Client pin.
 * While Enabled is true and Play is held, each Evaluate latches the file path and loop count and
 * calls StartPlayback, which resumes, keeps or replaces the playback. Stop halts the playback and
 * disconnects the client. Afterwards duration, loop iteration and relative time are read back
 * while the service is connected, and a Stopped state turns the status back to Idle. The client,
 * playback and status fields carry this state between frames.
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
    [PluginInfo(Name = "Player",
                Category = "Kinect2Studio",
                Help = "Wrapper for KStudioPlayback class",
                Tags = "kinect2, kinect studio",
                Author = "plugin-author")]
    public class Kinect2StudioPlayerNode : IPluginEvaluate
    {
        #region Fields & Pins
        [Input("Client", IsSingle = true)]
        public ISpread<KStudioClient> FInputClient;

        [Input("EnableColor", IsSingle = true)]
        public ISpread<bool> FInputEnableColor;

        [Input("EnableDepth", IsSingle = true)]
        public ISpread<bool> FInputEnableDepth;

        [Input("EnableIR", IsSingle = true)]
        public ISpread<bool> FInputEnableIR;

        [Input("FilePath", IsSingle = true, StringType = StringType.Filename)]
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
        public ISpread<String> FOutputStatus;
        #endregion fields & pins

        /// <summary>
        /// Re-read from the Client pin on each start attempt and nulled by StopPlayback, so after a
        /// stop the progress outputs are not refreshed until the next Play.
        /// </summary>
        KStudioClient client;
        /// <summary>
        /// Outlives a stop: it stays non-null in the Stopped state until the next StartPlayback
        /// replaces it.
        /// </summary>
        KStudioPlayback playback;

        /// <summary>
        /// Defaults used when the FilePath or LoopCount pins have no slices; they keep the last pin
        /// values between Play presses.
        /// </summary>
        string filePath = ".";
        uint loopCount;
        
        /// <summary>
        /// Also serves as state: Evaluate compares it with "Disabled" to turn it back to Idle when
        /// the node is re-enabled.
        /// </summary>
        string status = "Idle";
        
        /// <summary>
        /// Resumes a paused playback and leaves a playing one to run instead of creating a new one;
        /// otherwise builds the stream selection and starts a fresh playback, leaving status
        /// unchanged from the last failing check.
        /// </summary>
        void StartPlayback(string filePath, uint loopCount)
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

            if (!client.IsServiceConnected)
            {
                // Connects before the event stream lookups and playback creation below use the
                // client.
                client.ConnectToService();
            }

            if (playback != null && playback.State == KStudioPlaybackState.Paused)
            {
                playback.Resume();
                status = "Playing";
                return;
            }

            if (playback != null && playback.State == KStudioPlaybackState.Playing)
            {
                status = "Playing";
                return;
            }

            KStudioEventStreamSelectorCollection eventStreams = new KStudioEventStreamSelectorCollection();
            bool enabled = true;

            List<Guid> streamGuidList = InitializeStreamGuids();            
            foreach (var streamGuid in streamGuidList)
            {
                // A stream the service does not return yields null and is still added; only an
                // existing stream reported as non-playbackable blocks the start.
                var stream = client.GetEventStream(streamGuid, KStudioEventStreamSemanticIds.KinectDefaultSensorProducer);
                if (stream != null && !stream.IsPlaybackable)
                {
                    status = "Non-playbackable stream: " + stream.DataTypeName;
                    enabled = false;
                }
                // Added whatever the check above found, because only the enabled flag decides
                // whether the collection is used.
                eventStreams.Add(streamGuid);
            }

            // Validation runs only when every stream can be played back, so a non-playbackable
            // status is kept when both fail.
            enabled = enabled && ValidateStreams(streamGuidList);

            if (enabled)
            {
                var playbackFlags = KStudioPlaybackFlags.Pause;                
                // At this point the old playback is either null or in neither the Playing nor the
                // Paused state, since those returned early above.
                var stopped = playback;
                playback = client.CreatePlayback(filePath, eventStreams, playbackFlags);                
                // The stopped playback that the new one replaces is released.
                if (stopped != null)
                {
                    stopped.Dispose();
                }
                
                status = "Playing";

                // LoopCount is assigned between creation and Start, so it is in place before
                // playback runs.
                playback.LoopCount = loopCount;
                playback.Start();
            }
        }

        void PausePlayback()
        {
            // Acts only on a Playing playback; a playback paused here is resumed by the next
            // StartPlayback.
            if (client != null && playback != null && playback.State == KStudioPlaybackState.Playing)
            {
                playback.Pause();
                status = "Paused";
            }
        }

        void StepOnce()
        {
            // Advances a Paused playback by one step and keeps the status at Paused; other states
            // are ignored.
            if (client != null && playback != null && playback.State == KStudioPlaybackState.Paused)
            {
                playback.StepOnce();
                status = "Paused";
            }
        }

        void StopPlayback()
        {
            if (client != null && playback != null
                && (playback.State == KStudioPlaybackState.Playing
                || playback.State == KStudioPlaybackState.Paused))
            {
                // The client is then disconnected and released, so the next StartPlayback must
                // take a client from the pin again and reconnect it.
                playback.Stop();

                client.DisconnectFromService();
                client = null;

                // These outputs are zeroed because Evaluate stops refreshing them once client is
                // null; Duration keeps its last value.
                FOutputLoopIteration[0] = 0;
                FOutputRelativeTime[0] = 0;

                status = "Idle";
            }            
        }

        public void Evaluate(int SpreadMax)
        {
            // When Enabled is false or has no slices, the node reports Disabled and leaves any
            // playback as it is.
            if (FInputEnabled.SliceCount > 0 && FInputEnabled[0])
             {
                if (status == "Disabled")
                {
                    status = "Idle";
                }

                // Play is level-triggered: while it stays true, StartPlayback runs every frame
                // and builds a new playback only when none is playing or paused.
                if (FInputPlay.SliceCount > 0 && FInputPlay[0])
                {
                     if (FInputFilePath.SliceCount > 0)
                     {
                         filePath = FInputFilePath[0];
                     }

                     if (FInputLoopCount.SliceCount > 0)
                     {
                         loopCount = FInputLoopCount[0];
                     }
					
					StartPlayback(filePath, loopCount);                        
                }

                // Stop is checked after Play in the same frame, so holding both starts or keeps a
                // playback and then stops it.
                if (FInputStop.SliceCount > 0 && FInputStop[0])
                {
					StopPlayback();
                }
			
		        // A Stopped playback sets the status to Idle however it reached that state.
		        if (playback != null)
		        {
		            if (client != null && client.IsServiceConnected)
		            {
		                FOutputDuration[0] = playback.Duration.TotalSeconds;
		                FOutputLoopIteration[0] = playback.CurrentLoopIteration;
		                FOutputRelativeTime[0] = playback.CurrentRelativeTime.TotalSeconds;
		            }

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
        /// Builds the list in the order IR, Depth, Color. With no pin set the list is empty, which
        /// passes ValidateStreams, so a playback is created with an empty selection.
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
            
            if (FInputEnableColor.SliceCount > 0 && FInputEnableColor[0])
            {
                streamGuids.Add(KStudioEventStreamDataTypeIds.UncompressedColor);
            }
            
            return streamGuids;
        }        
        
        /// <summary>
        /// Requires IR and Depth to be selected together. For example, {Ir, UncompressedColor}
        /// fails with the IR message, Depth alone fails with the Depth message, and both together,
        /// or neither, passes.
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
