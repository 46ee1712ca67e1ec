/*
 * Holds the preference values shown on the preferences page along with the callbacks that act on
 * them, and wraps one such model in a watchable named Preferences. ModelPreferences is a plain
 * property bag with no logic; Subnets lists the subnets that can be picked and CurrentSubnet is a
 * number kept alongside them. The Action properties stay null until a caller sets them.
 */
using System;
using System.Collections.Generic;

using CyreTro.Os.App;
using Peldevio.Core;


namespace peldevio.co.uk
{
    public class ModelPreferences
    {
        public ModelPreferences()
        {}

        public bool ShowUpdateOptions
        {
            get;
            set;
        }

        public bool ParticipateInBeta
        {
            get;
            set;
        }

        public AutoUpdateModel AutoUpdateModel
        {
            get;
            set;
        }

        public bool UsageLogging
        {
            get;
            set;
        }

        public bool CrashData
        {
            get;
            set;
        }

        public List<string> Subnets
        {
            get;
            set;
        }

        public int CurrentSubnet
        {
            get;
            set;
        }

        public string FriendlyName
        {
            get;
            set;
        }

        public Action<bool> ActionSetCrashData
        {
            get;
            set;
        }

        public Action<bool> ActionSetParticipateInBeta
        {
            get;
            set;
        }

        public Action<bool> ActionSetUsageLogging
        {
            get;
            set;
        }

        public Action ActionCheckForUpdates
        {
            get;
            set;
        }

        public Action ActionApplyUpdates
        {
            get;
            set;
        }

        public Action<int> ActionSetPreferredSubnet
        {
            get;
            set;
        }

        public Action<string> ActionSetFriendlyName
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Starts with an empty ModelPreferences, whose bools are false, lists, strings and actions
    /// null, and CurrentSubnet 0, under the name Preferences on the given watchable thread.
    /// </summary>
    public class WatchablePreferences : Watchable<ModelPreferences>
    {
        public WatchablePreferences(IWatchableThread aWatchableThread)
            : base(aWatchableThread, "Preferences", new ModelPreferences())
        {}
    }
}
