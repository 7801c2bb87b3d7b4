/*
 * Passes the stored auth token to X3ApiClient.SendHeartbeat, building a new client on every Log
 * call.
 */
using System;
using System.Net.NetworkInformation;
using System.Diagnostics;

namespace brabelia.lib.Client
{
    public class HeartbeatLogger
    {
        public void Log()
        {
            try
            {
                X3ApiClient client = new X3ApiClient();
                client.SendHeartbeat(SettingsData.Instance.AuthToken);
            }
            catch (Exception ex)
            {
                // Any failure, including building the client, ends here, so Log never throws to
                // its caller.
                Debug.WriteLine("Post error:" + ex);
            }
        }
    }
}
