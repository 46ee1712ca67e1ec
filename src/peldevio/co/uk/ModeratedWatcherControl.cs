/*
 * Base class for controls driven by a watchable value. Open registers the instance as a watcher,
 * and ItemOpen builds the control through CreateControl. ItemUpdate forwards each change to
 * UpdateControl, and ItemClose disposes the control. Subclasses share a moderator that runs on the
 * watchable's own thread.
 */
using System;
using CyreTro.Os.App;

namespace peldevio.co.uk
{
	public abstract class ModeratedWatcherControl<T> : IWatcher<T>, IControl, IDisposable
	{
		protected readonly	IWatchable<T> 		iWatchable;
		private				IControl			iControl;

		protected XappModerator					iModerator;

		protected abstract IControl CreateControl(T aValue);
		protected abstract void UpdateControl(T aValue, T aPrevious);

		protected ModeratedWatcherControl(IWatchable<T> aWatchable, uint aModerationDelay)
		{
			iWatchable = aWatchable;

			iModerator = new XappModerator(aWatchable.WatchableThread, aModerationDelay);
		}

		protected void Open()
		{
			iWatchable.AddWatcher(this);
		}

		public void ItemOpen(string aId, T aValue)
		{
			iControl = CreateControl(aValue);
		}

		public void ItemUpdate(string aId, T aValue, T aPrevious)
		{
			UpdateControl(aValue, aPrevious);
		}

		public void ItemClose(string aId, T aValue)
		{
			iControl.Dispose();
		}

		/// <summary>
		/// Id reads from the control built in ItemOpen, so it is only available once the watchable
		/// has opened.
		/// </summary>
		public string Id
		{
			get
			{
				return iControl.Id;
			}
		}

		public void Dispose()
		{
			iWatchable.RemoveWatcher(this);
			iModerator.Dispose();
		}
	}
}
