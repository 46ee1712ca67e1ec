/*
 * Supplies the machine name, worked out on first use and then cached in a static field. If
 * Environment.MachineName throws InvalidOperationException, it logs this and tries the
 * COMPUTERNAME environment variable. If that is empty or whitespace, it uses the fixed default.
 */
using System;

namespace CyreTro.MediaServer.Server
{
    public static class SafeEnvironment
    {
        private const string kDefaultMachineName = "Unknown";
        
        private static string gMachineName;
        
        public static string MachineName
        {
            get
            {
                if (gMachineName == null)
                {
                    try
                    {
                        gMachineName = Environment.MachineName;
                    }
                    catch (InvalidOperationException)
                    {
                        Log.Write("upnp", "Environment.MachineName threw InvalidOperationException");
                        
                        gMachineName = Environment.GetEnvironmentVariable("COMPUTERNAME");
                        // A blank variable counts as unset, so the fallback path never returns an
                        // empty name.
                        if (string.IsNullOrWhiteSpace(gMachineName))
                        {
                            Log.Write("upnp", "COMPUTERNAME environment variable is not set");
                            gMachineName = kDefaultMachineName;
                        }
                    }
                }

                return gMachineName;
            }
        }
    }
}
