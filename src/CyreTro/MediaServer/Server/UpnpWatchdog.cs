using System;
using System.Net;
using System.Threading;

using CyreTro.Net.Device;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Checks on a timer that the device aUdn is still served, by fetching its description over
    /// loopback. A failed check throws UpnpWatchdogAbortException from the timer, which ends the
    /// process, as HttpWatchdog does.
    /// </summary>
    public class UpnpWatchdog : IDisposable
    {
        private const int kPeriod = 10000; // 10 seconds

        private readonly string iUdn;
        private readonly object iLock;
        private readonly Timer iTimer;
        private bool iDisposed;

        public UpnpWatchdog(string aUdn)
        {
            iUdn = aUdn;
            iLock = new object();
            iTimer = new Timer(TimerExpired, null, kPeriod, kPeriod);
        }

        private void TimerExpired(object aState)
        {
            string url = DvStack.DescriptionUrl(iUdn);
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Proxy = null;
                    client.DownloadString(url);
                }
            }
            catch (Exception e)
            {
                lock (iLock)
                {
                    if (iDisposed)
                    {
                        return;
                    }
                }
                throw new UpnpWatchdogAbortException("The UPnP device " + iUdn + " is no longer served.", e);
            }
        }

        /// <summary>
        /// Waits for a running check to finish; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            lock (iLock)
            {
                if (iDisposed)
                {
                    return;
                }
                iDisposed = true;
            }
            using (ManualResetEvent handle = new ManualResetEvent(false))
            {
                iTimer.Dispose(handle);
                handle.WaitOne();
            }
        }
    }
}
