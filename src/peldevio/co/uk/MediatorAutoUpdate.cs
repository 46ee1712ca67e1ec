/*
 * Keeps the auto-update model and the beta setting, and turns an applied update into a
 * notification. CheckForUpdates replaces Model with a fresh check, which uses the current beta
 * choice, and then raises EventModelChanged. Update acts only when the last check found an update
 * available. It then calls the start callback before raising EventUpdateRequested.
 */
using System;

using Peldevio.Core;

namespace peldevio.co.uk
{
    /// <summary>
    /// Links the update settings to the auto-update model: checks the update feed through the helper's options and,
    /// when an update is available and applied, asks for it to be installed (EventUpdateRequested).
    /// </summary>
    public class MediatorAutoUpdate : IMediatorAutoUpdate
    {
        private readonly IHelper iHelper;
        private readonly bool iShowUpdateOptions;
        private readonly Action iUpdateStarted;

        public MediatorAutoUpdate(IHelper aHelper, bool aShowUpdateOptions, Action aUpdateStarted)
        {
            iHelper = aHelper;
            iShowUpdateOptions = aShowUpdateOptions;
            iUpdateStarted = aUpdateStarted;
        }

        public event EventHandler<EventArgs> EventModelChanged;
        public event EventHandler<EventArgs> EventUpdateRequested;

        public AutoUpdateModel Model { get; private set; }

        public void CheckForUpdates()
        {
            // The check reads ParticipateInBeta at call time, so a changed beta choice takes
            // effect on the next check.
            Model = AutoUpdate.Check(iHelper, ParticipateInBeta);

            // The handler is copied to a local first, so an unsubscribe between the null test and
            // the call cannot leave a null delegate.
            var handler = EventModelChanged;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void Update()
        {
            // Before any check Model is null, and in any state other than UpdateAvailable, this
            // call does nothing.
            if (Model != null && Model.State == AutoUpdateModel.EState.UpdateAvailable)
            {
                iUpdateStarted();
                UpdateRequested();
            }
        }

        public bool ParticipateInBeta
        {
            // The option is stored as text. Any value other than exactly "true", including an
            // unset option, reads as false.
            get { return iHelper.GetOption("ParticipateInBeta") == "true"; }
            set { iHelper.SetOption("ParticipateInBeta", value ? "true" : "false"); }
        }

        public bool ShowUpdateOptions
        {
            get { return iShowUpdateOptions; }
        }

        public void UpdateRequested()
        {
            var handler = EventUpdateRequested;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
