/*
 * Keeps one Studio client alive and passes it out on the Client output, so the player and recorder
 * nodes can share it. On each evaluation, the client is dropped when Enabled is false, or created
 * when there is none or Reset is high. The node then reports whether the client's service is
 * connected.
 */
namespace VVVV.Nodes
{
    using VVVV.PluginInterfaces.V2;
    using VVVV.Core.Logging;
    using Microsoft.Kinect.Tools;

    [PluginInfo(Name = "Client", Category = "Kinect2Studio",Help = "Wrapper for KStudioClient class", Tags = "kinect2, kinect studio", Author = "example-author")]
    public class Kinect2StudioClientNode : IPluginEvaluate
    {

        [Input("Enabled", IsSingle = true)]
        public ISpread<bool> FInputEnabled;

        [Input("Reset", IsSingle = true)]
        public ISpread<bool> FInputReset;

        [Output("Client", IsSingle = true)]
        public ISpread<KStudioClient> FOutputClient;

        [Output("Status", IsSingle = true)]
        public ISpread<string> FOutputStatus;

        private KStudioClient client;
        private string status;

        /// <summary>
        /// Reset replaces an existing client only when its service is not connected; a connected
        /// client is kept as it is.
        /// </summary>
        private void InitializeClient()
        {
            KStudioClientFlags clientFlags = KStudioClientFlags.ProcessNotifications;
            if (client == null)
            {
                client = KStudio.CreateClient(clientFlags);
            }
            else if (FInputReset.SliceCount > 0 && FInputReset[0] == true && !client.IsServiceConnected)
            {
                client = null;
                client = KStudio.CreateClient(clientFlags);
            }
        }

        public void Evaluate(int SpreadMax)
        {
            // An Enabled spread with no slices counts as enabled; only an explicit false drops the
            // client.
            if (FInputEnabled.SliceCount > 0 && FInputEnabled[0] == false)
            {
                client = null;
                status = "Disabled";
            }
            else
            {
                if (client == null || (FInputReset.SliceCount > 0 && FInputReset[0] == true))
                {
                    InitializeClient();
                }
            }

            FOutputClient[0] = client;

            // This is skipped while disabled, so Status keeps the "Disabled" text set above.
            if (client != null)
            {
                if (client.IsServiceConnected) status = "Service is connected";
                else status = "Service is not connected";
            }

            FOutputStatus[0] = status;
        }
    }
}
