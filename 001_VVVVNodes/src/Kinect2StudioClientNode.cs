/*
 * Publishes one KStudioClient to downstream nodes and reports whether it is connected to the
 * Kinect Studio service. In each Evaluate, a false Enabled pin drops the client. Otherwise
 * InitializeClient runs when no client exists or Reset is held. The client and status fields
 * persist across frames, so the same client object is passed on every frame until it is disabled
 * or replaced.
 */
using System;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Utils.VMath;

using Microsoft.Kinect.Tools;

namespace VVVV.Nodes
{
    [PluginInfo(Name = "Client",
                Category = "Kinect2Studio",
                Help = "Wrapper for KStudioClient class",
                Tags = "kinect2, kinect studio",
                Author = "plugin-author")]
    public class Kinect2StudioClientNode : IPluginEvaluate
    {
        #region Fields & Pins
        [Input("Enabled", IsSingle = true)]
        public ISpread<bool> FInputEnabled;

        [Input("Reset", IsSingle = true)]
        public ISpread<bool> FInputReset;

        [Output("Client", IsSingle = true)]
        public ISpread<KStudioClient> FOutputClient;

        [Output("Status", IsSingle = true)]
        public ISpread<String> FOutputStatus;

         /// <summary>
         /// Kept between frames; it is null after a disable, so the next enabled frame creates a
         /// fresh client.
         /// </summary>
         KStudioClient client;

        string status;
        #endregion fields & pins

        void InitializeClient()
        {
            KStudioClientFlags clientFlags = KStudioClientFlags.ProcessNotifications;
            if (client == null)
            {
                client = KStudio.CreateClient(clientFlags);
            }
            else
            {
                // Reset only replaces a client that has lost its service connection; holding Reset
                // on a connected client keeps that client.
                if (FInputReset.SliceCount > 0 && FInputReset[0])
                {
                    if (!client.IsServiceConnected)
                    {
                        client = null;
                        client = KStudio.CreateClient(clientFlags);
                    }
                }
            }
        }

        //called when data for any output pin is requested
        public void Evaluate(int SpreadMax)
        {
            if (FInputEnabled.SliceCount > 0 && !FInputEnabled[0])
            {
                client = null;
                status = "Disabled";
            }
            else
            {
                if (client == null || (FInputReset.SliceCount > 0 && FInputReset[0]))
                {
                    InitializeClient();
                }
            }

            FOutputClient[0] = client;

            // While disabled the client is null here, so the "Disabled" text set above is what
            // gets published.
            if (client != null)
            {
                if (client.IsServiceConnected)
                {
                    status = "Service is connected";
                }
                else
                {
                    status = "Service is not connected";
                }
            }
            FOutputStatus[0] = status;
        }
    }
}
