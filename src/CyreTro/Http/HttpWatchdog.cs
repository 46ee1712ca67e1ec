using System;
using System.Net;
using System.Threading;

namespace CyreTro.Http
{
    /// <summary>
    /// Fetches iUri on a timer, starting at once and repeating every aPeriod milliseconds. Html
    /// gives a page with a rising counter for the polled endpoint to serve.
    /// </summary>
    public class HttpWatchdog : IDisposable
    {
        private const int kDefaultPeriod = 10000; // 10 second

        private readonly string iUri;
        private readonly object iLock;
        private readonly Timer iTimer;
        private UInt32 iCount;

        public HttpWatchdog(string aUri, int aPeriod)
        {
            iUri = aUri;
            iLock = new object();
            iTimer = new Timer(TimerExpired, null, 0, aPeriod);
        }

        public HttpWatchdog(string aUri) : this(aUri, kDefaultPeriod)
        {
        }

        public string Html
        {
            get
            {
                return String.Format("<html><head></head><body>{0}</body></html>", GetNextCount());
            }
        }

        private UInt32 GetNextCount()
        {
            lock (iLock)
            {
                return iCount++;
            }
        }

        private void TimerExpired(object aState)
        {
            using(WebClient wc = new WebClient())
            {
                try
                {
                    wc.DownloadString(iUri);
                }
                catch (Exception e)
                {
                    // the watchdog has failed. Throw an exception to cause the owner of this watchdog to fail.
                    throw new WatchdogFailedException("The HttpWatchdog did not receive a correct response.", e);
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Waits for any timer callback still running to finish before returning. A timer
            // already disposed returns false and never signals the handle, so there is no wait.
            using (ManualResetEvent handle = new ManualResetEvent(false))
            {
                if (iTimer.Dispose(handle))
                {
                    handle.WaitOne();
                }
            }
        }

        #endregion
    }
}
