/*
 * Assembles the jukebox. Create builds the code lookup, the playlist writer and the GET handler.
 * It keeps the playlist writer's HTTP endpoint in step with the adapter address and port through a
 * combined watchable and a watcher on it. HandleHttpRequest exposes the handler's entry point.
 * Dispose releases the watcher before the watchable it came from.
 */
using System;
using System.Threading.Tasks;

using CyreTro.Http;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server.Jukebox
{
	public class JukeboxManager
	{
		private readonly CombinedWatchable<IAdapterAddress, string, string> iWatchableHttpPath;
		private readonly Watcher<string> iHttpPathWatcher;

		private readonly HttpGetHandlerJukebox iHttpHandlerJukebox;

		private JukeboxManager(
			CombinedWatchable<IAdapterAddress, string, string> aWatchableHttpPath,
			Watcher<string> aHttpPathWatcher,
			HttpGetHandlerJukebox aHttpHandlerJukebox)
		{
			iWatchableHttpPath = aWatchableHttpPath;
			iHttpPathWatcher = aHttpPathWatcher;
			iHttpHandlerJukebox = aHttpHandlerJukebox;
		}

		public Func<IHttpEnvironment, Task> HandleHttpRequest
		{
			get { return iHttpHandlerJukebox.HandleRequest; }
		}

		/// <summary>
		/// Set on the first Dispose, so later calls return at once.
		/// </summary>
		private bool iDisposed;
		public void Dispose()
		{
			if (iDisposed)
			{
				return;
			}
			iDisposed = true;

			iHttpPathWatcher.Dispose();
			iWatchableHttpPath.Dispose();
		}

		private static string MakeHttpPath(IAdapterAddress aAddress, string aPort)
		{
			if (aAddress == null || aPort == null || aAddress.Address == null)
			{
				return "notready.invalid";
			}
			return aAddress.Address + ":" + aPort;
		}

		public static JukeboxManager Create(ITagManager aTagManager, IQueryHandler aQueryHandler, IWatchableThread aWatchableThread,
			string aUdn, IWatchable<IAdapterAddress> aWatchableAddress, IWatchable<string> aWatchableHttpPort)
		{
			JukeboxCodeLookup jukeboxCodeLookup = new JukeboxCodeLookup(aTagManager, aQueryHandler);

			// Starts with the same value MakeHttpPath gives when not ready, until the watcher
			// delivers a real endpoint.
			PeldevioPlaylistWriter peldevioPlaylistWriter = new PeldevioPlaylistWriter(aUdn, "notready.invalid");

			CombinedWatchable<IAdapterAddress, string, string> watchableHttpPath = new CombinedWatchable<IAdapterAddress, string, string>(
				aWatchableThread, "HTTP-Path", aWatchableAddress, aWatchableHttpPort, MakeHttpPath);

			Watcher<string> httpPathWatcher = watchableHttpPath.CreateWatcher(delegate(string newPath) { peldevioPlaylistWriter.HttpServerEndpoint = newPath; return; });

			HttpGetHandlerJukebox httpGetHandlerJukebox = new HttpGetHandlerJukebox(aTagManager, jukeboxCodeLookup, peldevioPlaylistWriter);

			return new JukeboxManager(watchableHttpPath, httpPathWatcher, httpGetHandlerJukebox);
		}
	}
}
