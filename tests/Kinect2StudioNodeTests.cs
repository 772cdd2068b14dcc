using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using VVVV.Hosting;
using VVVV.Nodes;
using VVVV.PluginInterfaces.V2;
using Xunit;

namespace Kinect2Studio.Tests
{
    /// <summary>
    /// The three nodes of one part, joined as the host joins them: Client's Client output is the
    /// Client input of Player and Recorder. Compiled once against each part.
    /// </summary>
    public class Kinect2StudioNodeTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each test writes its clips into a
        /// folder that no other test shares.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "kinect2studio-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The patch makes and links its own node instances, so the fields below must be fetched
        /// from it rather than created with new.
        /// </summary>
        private readonly Patch patch = new Patch(typeof(Kinect2StudioClientNode).Assembly);
        private readonly Kinect2StudioClientNode client;
        private readonly Kinect2StudioPlayerNode player;
        private readonly Kinect2StudioRecorderNode recorder;

        public Kinect2StudioNodeTests()
        {
            Directory.CreateDirectory(folder);
            // Node<T> uses Single, so it throws unless the assembly has exactly one node of each
            // type.
            client = patch.Node<Kinect2StudioClientNode>();
            player = patch.Node<Kinect2StudioPlayerNode>();
            recorder = patch.Node<Kinect2StudioRecorderNode>();
            // Every input starts as a one-slice spread holding false, so each node stays disabled
            // until this is set.
            client.FInputEnabled[0] = true;
            player.FInputEnabled[0] = true;
            recorder.FInputEnabled[0] = true;
            recorder.FInputBufferSize[0] = 1024;
            recorder.FInputFilePath[0] = Path.Combine(folder, "clip");
        }

        public void Dispose()
        {
            // A recursive delete also removes any folder the recorder made under the path.
            Directory.Delete(folder, true);
        }

        private void Frame()
        {
            // Evaluate returns one "Node: Type: message" line per failing node, so a node error
            // shows up in the assertion's message.
            Assert.Empty(patch.Evaluate());
        }

        /// <summary>
        /// Evaluates frames until the condition holds, for ten seconds at most.
        /// </summary>
        private void FrameUntil(Func<bool> condition)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test instead of looping forever when the condition never holds.
                Assert.True(waited.Elapsed < TimeSpan.FromSeconds(10), "waited ten seconds");
                Thread.Sleep(10);
                Frame();
            }
        }

        /// <summary>
        /// Holds the pin true for exactly one evaluation, as a bang would, and leaves it false for
        /// the next frame.
        /// </summary>
        private void Pulse(ISpread<bool> pin)
        {
            pin[0] = true;
            Frame();
            pin[0] = false;
        }

        private void StartRecording()
        {
            recorder.FInputEnableDepth[0] = true;
            recorder.FInputEnableIR[0] = true;
            Pulse(recorder.FInputRecord);
        }

        /// <summary>
        /// Records Depth and IR for a fifth of a second; part 001 records into a folder at the
        /// path, part 002 to the path itself, so the clip is the one file under the folder.
        /// </summary>
        private string RecordClip()
        {
            StartRecording();
            FrameUntil(() => recorder.FOutputDuration[0] > 0.2);
            Pulse(recorder.FInputStop);
            // Single throws unless the recording left exactly one file, whichever way the part
            // lays it out.
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Single();
        }

        [Fact]
        public void ClientPutsOutAClientAndTellsWhetherTheServiceIsConnected()
        {
            Frame();
            Assert.NotNull(client.FOutputClient[0]);
            Assert.Equal("Service is not connected", client.FOutputStatus[0]);

            // Starting a recording is what connects the service here, so the status changes only
            // after it.
            StartRecording();
            Frame();
            Assert.Equal("Service is connected", client.FOutputStatus[0]);

            client.FInputEnabled[0] = false;
            Frame();
            Assert.Null(client.FOutputClient[0]);
            Assert.Equal("Disabled", client.FOutputStatus[0]);
        }

        /// <summary>
        /// Record is held, as a toggle holds it: the one recording runs on.
        /// </summary>
        [Fact]
        public void RecorderRecordsDepthAndIrUntilStop()
        {
            recorder.FInputEnableDepth[0] = true;
            recorder.FInputEnableIR[0] = true;
            recorder.FInputRecord[0] = true;
            Frame();
            Assert.Equal("Recording", recorder.FOutputStatus[0]);
            // Depth and IR together are 868,352 bytes a frame, so the integer megabyte count first
            // reaches 1 at two frames, about 67 ms in.
            FrameUntil(() => recorder.FOutputDuration[0] > 0.1 && recorder.FOutputBufferUsage[0] > 0);
            Assert.Equal("Recording", recorder.FOutputStatus[0]);
            // Holding Record for many frames still yields only the one clip file.
            Assert.Single(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));

            recorder.FInputRecord[0] = false;
            Pulse(recorder.FInputStop);
            Assert.Equal("Idle", recorder.FOutputStatus[0]);
            Assert.Equal(0u, recorder.FOutputBufferUsage[0]);
        }

        /// <summary>
        /// Play is held through the first pass, as a toggle holds it: the one playback runs on.
        /// </summary>
        [Fact]
        public void PlayerPlaysTheRecordedClipLoopCountTimesMoreAndStops()
        {
            player.FInputFilePath[0] = RecordClip();
            player.FInputEnableDepth[0] = true;
            player.FInputEnableIR[0] = true;
            // A LoopCount of 1 means the clip plays twice in all, so iteration 1 is the second
            // pass.
            player.FInputLoopCount[0] = 1;
            player.FInputPlay[0] = true;
            Frame();
            Assert.Equal("Playing", player.FOutputStatus[0]);
            // The clip's duration is taken at Stop, which comes after the recorder's last reported
            // duration, so it can only be as long or longer.
            Assert.True(player.FOutputDuration[0] >= recorder.FOutputDuration[0]);
            FrameUntil(() => player.FOutputLoopIteration[0] == 1);
            player.FInputPlay[0] = false;
            FrameUntil(() => player.FOutputStatus[0] == "Idle");

            player.FInputLoopCount[0] = 5;
            Pulse(player.FInputPlay);
            // Stopping partway through the second pass must reset both outputs to zero.
            FrameUntil(() => player.FOutputLoopIteration[0] == 1 && player.FOutputRelativeTime[0] > 0);
            Pulse(player.FInputStop);
            Assert.Equal("Idle", player.FOutputStatus[0]);
            Assert.Equal(0u, player.FOutputLoopIteration[0]);
            Assert.Equal(0.0, player.FOutputRelativeTime[0]);
        }

        [Theory]
        [InlineData(true, false, "IR stream depends on Depth stream")]
        [InlineData(false, true, "Depth stream depends on IR stream")]
        public void IrAndDepthAreRefusedOneWithoutTheOther(bool ir, bool depth, string status)
        {
            recorder.FInputEnableIR[0] = ir;
            recorder.FInputEnableDepth[0] = depth;
            recorder.FInputRecord[0] = true;
            player.FInputEnableIR[0] = ir;
            player.FInputEnableDepth[0] = depth;
            player.FInputPlay[0] = true;
            Frame();
            Assert.Equal(status, recorder.FOutputStatus[0]);
            Assert.Equal(status, player.FOutputStatus[0]);
            // A refused stream pair must not create any clip file or folder.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void PlayerAndRecorderNeedAClient()
        {
            // A disabled Client puts out a null client, which is what the other two nodes reject.
            client.FInputEnabled[0] = false;
            recorder.FInputRecord[0] = true;
            player.FInputPlay[0] = true;
            Frame();
            Assert.Equal("Uninitialized client", recorder.FOutputStatus[0]);
            Assert.Equal("Uninitialized client", player.FOutputStatus[0]);
        }

        [Fact]
        public void AnEmptyEnabledSpreadDisablesPlayerAndRecorderButNotClient()
        {
            // Assigning a zero-slice spread to the fields leaves the Player's and Recorder's links
            // to the Client output untouched.
            client.FInputEnabled = new Spread<bool>(0);
            player.FInputEnabled = new Spread<bool>(0);
            recorder.FInputEnabled = new Spread<bool>(0);
            Frame();
            Assert.NotNull(client.FOutputClient[0]);
            Assert.Equal("Disabled", player.FOutputStatus[0]);
            Assert.Equal("Disabled", recorder.FOutputStatus[0]);
        }

        [Fact]
        public void ResetReplacesTheClientOnlyWhileItIsNotConnected()
        {
            Frame();
            object first = client.FOutputClient[0];
            Pulse(client.FInputReset);
            object second = client.FOutputClient[0];
            Assert.NotSame(first, second);

            // The recording connects the service, after which Reset must keep the same client.
            StartRecording();
            Pulse(client.FInputReset);
            Assert.Same(second, client.FOutputClient[0]);

            // An empty Reset spread must be treated as no reset.
            client.FInputReset = new Spread<bool>(0);
            Frame();
            Assert.Same(second, client.FOutputClient[0]);
        }
    }
}
