/*
 * Base for GET handlers: each request runs on a task, and a subclass answering false gets a 404.
 */
using System;
using System.Threading.Tasks;
using CyreTro.Http;

namespace CyreTro.MediaServer.Server
{
	public abstract class HttpGetHandler
	{
	    protected HttpGetHandler()
		{
		}
		
		public Task HandleRequest(IHttpEnvironment aEnvironment)
		{
			return Task.Factory.StartNew(ProcessRequest, aEnvironment);
		}
		
		/// <summary>
		/// Non-GET requests also get a 404, and any exception becomes a 500 carrying that
		/// exception.
		/// </summary>
		private void ProcessRequest(object aEnvironment)
		{
			IHttpEnvironment environment = aEnvironment as IHttpEnvironment;
			
			try {
				if (environment.Method == "GET" && HandleRequestGet(environment))
				{
					return;
				}

				environment.FlushSendNotFound();
			}
			catch (Exception e) {
				environment.FlushSendInternalServerError(e);
			}
		}
		
		protected abstract bool HandleRequestGet(IHttpEnvironment aEnvironment);
	}
}
