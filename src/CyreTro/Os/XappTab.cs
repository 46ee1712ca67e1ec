using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using CyreTro.Org;
using CyreTro.Os.App;

namespace CyreTro.Os
{
    /// <summary>
    /// One browser tab of an app. Its controls have numeric ids counted from 1 ("0" is the page's
    /// holding area). Their scripts queue here, numbered, until the page has received them; the
    /// queue is shared with the HTTP threads, everything else runs on the watchable thread.
    /// </summary>
    internal class XappTab : IXappFormsTabHandler, IDisposable
    {
        private const int kWaitMs = 25000;

        private readonly string iId;
        private readonly string iAppId;
        private readonly IWatchableThread iWatchableThread;
        private readonly IAttributes iAttributes;
        private readonly CoreModule iCoreModule;
        private readonly Dictionary<string, ModuleControl> iControls;
        private readonly object iLock;
        private readonly List<string> iScripts;
        private uint iLastControl;
        private uint iLastScript;
        private TaskCompletionSource<bool> iQueued;
        private DateTime iLastReceive;
        private IXappFormsTab iTab;
        private IBasicControl iRoot;
        private bool iDisposed;

        public XappTab(string aId, string aAppId, IWatchableThread aWatchableThread, IAttributes aAttributes, CoreModule aCoreModule)
        {
            iId = aId;
            iAppId = aAppId;
            iWatchableThread = aWatchableThread;
            iAttributes = aAttributes;
            iCoreModule = aCoreModule;
            iControls = new Dictionary<string, ModuleControl>();
            iLock = new object();
            iScripts = new List<string>();
            iQueued = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            iLastReceive = DateTime.UtcNow;
        }

        public string Id { get { return iId; } }

        public string AppId { get { return iAppId; } }

        public DateTime LastReceive
        {
            get
            {
                lock (iLock) {
                    return iLastReceive;
                }
            }
        }

        public void Open(IXappFormsTab aTab)
        {
            iTab = aTab;
        }

        public IModuleControl CreateModuleControl()
        {
            ModuleControl control = new ModuleControl(this, (++iLastControl).ToString());
            iControls.Add(control.Id, control);
            return control;
        }

        internal void RemoveControl(string aId)
        {
            iControls.Remove(aId);
        }

        /// <summary>
        /// Hands a page event to its control; events of unknown controls or names are dropped.
        /// </summary>
        public void Dispatch(string aId, string aEvent, IDictionary<string, string> aProperties)
        {
            ModuleControl control;

            if (!iDisposed && aId != null && iControls.TryGetValue(aId, out control)) {
                control.Dispatch(aEvent, aProperties);
            }
        }

        public void Eval(string aJavascript)
        {
            lock (iLock) {
                iScripts.Add(aJavascript);
                iLastScript++;
                iQueued.TrySetResult(true);
            }
        }

        /// <summary>
        /// Drops the scripts numbered up to aSeq, which the page has run, then gives the rest as
        /// {"seq":last,"js":[...]}, waiting up to kWaitMs for one if there are none.
        /// </summary>
        public async Task<string> Receive(uint aSeq)
        {
            Task queued;

            lock (iLock) {
                iLastReceive = DateTime.UtcNow;
                int done = (int)Math.Min(iScripts.Count, Math.Max(0, (long)aSeq - (iLastScript - iScripts.Count)));
                iScripts.RemoveRange(0, done);

                if (iScripts.Count > 0 || iDisposed) {
                    return Reply();
                }

                if (iQueued.Task.IsCompleted) {
                    iQueued = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                }

                queued = iQueued.Task;
            }

            await Task.WhenAny(queued, Task.Delay(kWaitMs));

            lock (iLock) {
                iLastReceive = DateTime.UtcNow;
                return Reply();
            }
        }

        private string Reply()
        {
            return string.Format("{{\"seq\":{0},\"js\":[{1}]}}", iLastScript, string.Join(",", iScripts.Select(s => s.EncodeJsonString())));
        }

        public IWatchableThread WatchableThread { get { return iWatchableThread; } }

        public IAttributes Attributes { get { return iAttributes; } }

        public void SetRoot(IBasicControl aControl)
        {
            iCoreModule.SetRoot(this, iRoot, aControl);
            iRoot = aControl;
        }

        public IContainerControl CreateContainer()
        {
            return iCoreModule.CreateContainer(this);
        }

        public IContainerControl CreateListItem()
        {
            return iCoreModule.CreateListItem(this);
        }

        public ILabelControl CreateLabel(string aText)
        {
            return iCoreModule.CreateLabel(this, aText);
        }

        public IButtonControl CreateButton(string aText)
        {
            return iCoreModule.CreateButton(this, aText);
        }

        public ILinkControl CreateLink(string aUri)
        {
            return iCoreModule.CreateLink(this, aUri);
        }

        public IImageControl CreateImage(string aUri)
        {
            return iCoreModule.CreateImage(this, aUri);
        }

        public ITextboxControl CreateTextbox()
        {
            return iCoreModule.CreateTextbox(this);
        }

        /// <summary>
        /// Disposes the app's tab; a waiting poll then returns, and later ones find no tab.
        /// </summary>
        public void Dispose()
        {
            if (iTab != null) {
                iTab.Dispose();
            }

            lock (iLock) {
                iDisposed = true;
                iQueued.TrySetResult(true);
            }
        }
    }

    /// <summary>
    /// A control's place in its tab: its id, its scripts and its event handlers. Once disposed its
    /// scripts are dropped and its events no longer arrive.
    /// </summary>
    internal class ModuleControl : IModuleControl
    {
        private readonly XappTab iTab;
        private readonly string iId;
        private readonly Dictionary<string, Action<IDictionary<string, string>>> iHandlers;
        private bool iDisposed;

        public ModuleControl(XappTab aTab, string aId)
        {
            iTab = aTab;
            iId = aId;
            iHandlers = new Dictionary<string, Action<IDictionary<string, string>>>();
        }

        public string Id { get { return iId; } }

        public void Eval(string aJavascript)
        {
            if (!iDisposed) {
                iTab.Eval(aJavascript);
            }
        }

        public void RegisterEventHandler(string aEvent, Action<IDictionary<string, string>> aHandler)
        {
            iHandlers[aEvent] = aHandler;
        }

        public void Dispatch(string aEvent, IDictionary<string, string> aProperties)
        {
            Action<IDictionary<string, string>> handler;

            if (aEvent != null && iHandlers.TryGetValue(aEvent, out handler)) {
                handler(aProperties);
            }
        }

        public void Dispose()
        {
            iDisposed = true;
            iTab.RemoveControl(iId);
        }
    }
}
