/*
 * Reports one named port to a shell's writer. The watcher registers itself on the port watchable
 * when constructed and keeps the latest value. Show prints that value, and each change prints a
 * line marked with "!". Dispose unregisters it.
 */
using System;
using System.IO;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public class MediaShellPortWatcher : IWatcher<string>, IDisposable
    {
        private readonly TextWriter iWriter;
        private readonly string iName;
        private readonly IWatchable<string> iPort;
        private readonly object iLock;

        private string iValue;

        public MediaShellPortWatcher(TextWriter aWriter, string aName, IWatchable<string> aPort)
        {
            iWriter = aWriter;
            iName = aName;
            iPort = aPort;
            iLock = new object();

            iPort.AddWatcher(this);
        }

        private void WriteLine(string aMessage, params object[] aParameters)
        {
            iWriter.WriteLine(aMessage, aParameters);
            iWriter.Flush();
        }

        public void Show()
        {
            lock (iLock)
            {
                WriteLine("{0} Port: {1}", iName, iValue);
            }
        }

        /// <summary>
        /// The first value is only stored, so opening the watcher prints nothing.
        /// </summary>
        public void ItemOpen(string aId, string aValue)
        {
            lock (iLock)
            {
                iValue = aValue;
            }
        }

        /// <summary>
        /// The lock stops Show and an update from interleaving their output.
        /// </summary>
        public void ItemUpdate(string aId, string aValue, string aPrevious)
        {
            lock (iLock)
            {
                iValue = aValue;

                WriteLine("! {0} Port: {1}", iName, iValue);
            }
        }

        public void ItemClose(string aId, string aValue)
        {
        }

        public void Dispose()
        {
            iPort.RemoveWatcher(this);
        }
    }
}
