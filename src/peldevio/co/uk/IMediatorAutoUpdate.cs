/*
 * Extends the auto-update view with a model and its change event, commands to check for and apply
 * updates, a beta opt-in flag and an update-request event.
 */
using System;

using Peldevio.Core;

namespace peldevio.co.uk
{
    public interface IMediatorAutoUpdate : IViewAutoUpdate
    {
        event EventHandler<EventArgs> EventModelChanged;
        AutoUpdateModel Model { get; }

        void Update();
        void CheckForUpdates();

        Boolean ParticipateInBeta { get; set; }
        Boolean ShowUpdateOptions { get; }
        event EventHandler<EventArgs> EventUpdateRequested;

        void UpdateRequested();
    }
}
