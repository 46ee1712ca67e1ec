/*
 * Builds a ModelPreferences snapshot from the subnets, the auto-update mediator, the helper's
 * privacy options and the engine's friendly name, and pushes it into WatchablePreferences. It
 * pushes again whenever any of those sources signals a change. Subnet and mediator events are not
 * handled directly: they schedule the rebuild onto the preferences' watchable thread. The friendly
 * name arrives through a Binding, which caches it and rebuilds the model. Dispose detaches all
 * three sources.
 */
using System;
using System.Collections.Generic;

using CyreTro.MediaServer.Server;
using CyreTro.Os.App;
using Peldevio.Core;

namespace peldevio.co.uk
{
    /// <summary>
    /// Publishes the preferences (server name, preferred subnet, privacy options, updates) as a ModelPreferences
    /// whose actions change them, and publishes it again, on the watchable thread, whenever a source changes.
    /// </summary>
    public class ControllerPreferences : IDisposable
    {
        private readonly IHelper iHelper;
        private readonly IControllerSubnets iSubnets;
        private readonly WatchablePreferences iWatchablePreferences;
        private readonly IMediatorAutoUpdate iMediator;
        private readonly Engine iEngine;
        private readonly Binding<string> iBindingFriendlyName;
        private string iFriendlyName;

        public ControllerPreferences(IHelper aHelper, IControllerSubnets aSubnets, WatchablePreferences aWatchablePreferences, IMediatorAutoUpdate aMediator, Engine aEngine)
        {
            iHelper = aHelper;
            iSubnets = aSubnets;
            iWatchablePreferences = aWatchablePreferences;
            iMediator = aMediator;
            iEngine = aEngine;

            // Both event sources share one handler, because any change means the same thing:
            // rebuild the whole model.
            iSubnets.EventChanged += SourceChanged;
            iMediator.EventModelChanged += SourceChanged;
            iBindingFriendlyName = new Binding<string>(iEngine.FriendlyName, name =>
            {
                // The latest name is cached here because Publish reads the name from this field
                // rather than from the engine.
                iFriendlyName = name;
                Publish();
            });
        }

        public WatchablePreferences WatchablePreferences
        {
            get { return iWatchablePreferences; }
        }

        private void SourceChanged(object sender, EventArgs e)
        {
            // Publish is scheduled rather than called here, so the model is built on the watchable
            // thread whatever thread raised the event.
            iWatchablePreferences.WatchableThread.Schedule(Publish);
        }

        private void Publish()
        {
            // Each call builds a complete new model. Subnets are copied into a new list, so later
            // changes to the source's list do not alter a model already published. The crash-data,
            // usage-logging and beta actions call Publish themselves, so the new value shows at
            // once. The other actions do not.
            iWatchablePreferences.Update(new ModelPreferences()
            {
                ShowUpdateOptions = iMediator.ShowUpdateOptions,
                ParticipateInBeta = iMediator.ParticipateInBeta,
                AutoUpdateModel = iMediator.Model,
                UsageLogging = iHelper.PrivacyOptions.UsageLogging,
                CrashData = iHelper.PrivacyOptions.CrashData,
                Subnets = new List<string>(iSubnets.Subnets),
                CurrentSubnet = iSubnets.Current,
                FriendlyName = iFriendlyName,
                ActionSetCrashData = value => { iHelper.PrivacyOptions.CrashData = value; Publish(); },
                ActionSetUsageLogging = value => { iHelper.PrivacyOptions.UsageLogging = value; Publish(); },
                ActionSetParticipateInBeta = value => { iMediator.ParticipateInBeta = value; Publish(); },
                ActionCheckForUpdates = () => iMediator.CheckForUpdates(),
                ActionApplyUpdates = () => iMediator.Update(),
                ActionSetPreferredSubnet = index => iSubnets.Current = index,
                ActionSetFriendlyName = name => iEngine.SetFriendlyName(name)
            });
        }

        public void Dispose()
        {
            // This detaches the two handlers and the binding attached in the constructor.
            iSubnets.EventChanged -= SourceChanged;
            iMediator.EventModelChanged -= SourceChanged;
            iBindingFriendlyName.Dispose();
        }
    }
}
