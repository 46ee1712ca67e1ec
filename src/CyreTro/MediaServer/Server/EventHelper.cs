using System;

namespace CyreTro.MediaServer.Server
{
    public static class EventHelper
    {
        /// <summary>
        /// Raises aEvent if it has subscribers, calling each one in turn.
        /// </summary>
        public static void SafeInvoke(EventHandler<EventArgs> aEvent, object aSender, EventArgs aArgs)
        {
            if (aEvent != null)
            {
                foreach (EventHandler<EventArgs> handler in aEvent.GetInvocationList())
                {
                    handler(aSender, aArgs);
                }
            }
        }
    }
}
