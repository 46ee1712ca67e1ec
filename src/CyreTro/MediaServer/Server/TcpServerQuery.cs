using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using CyreTro.Os.App;
using CyreTro.Tcp;

namespace CyreTro.MediaServer.Server
{
    public interface IQueryManager
    {
        ITagManager TagManager { get; }
        bool SetQueryPort(string aValue);
        IWatchable<string> QueryPort { get; }
        IEnumerable<IDatum> Query(IRequest aRequest);
        IEnumerable<IDatum> Query(string aRequest);
    }

    /// <summary>
    /// Answers queries over TCP. Each line received is a request in the tag manager's text form;
    /// the answer is one line per datum, its metadata as tab-separated "tag=value" pairs, then an
    /// empty line. A request that cannot be read or run is answered "error &lt;message&gt;" and an
    /// empty line.
    /// </summary>
    public class TcpServerQuery : ITcpSessionHandler, IDisposable
    {
        private const uint kDefaultPort = 9110;

        private readonly IQueryHandler iQueryHandler;
        private readonly ITagManager iTagManager;
        private readonly TcpServerPort iServer;

        public TcpServerQuery(string aDataRoot, IWatchableThread aWatchableThread, IAdapterAddressProvider aAdapterAddressProvider,
            IQueryHandler aQueryHandler, ITagManager aTagManager)
        {
            iQueryHandler = aQueryHandler;
            iTagManager = aTagManager;
            iServer = new TcpServerPort(aDataRoot, "Query", kDefaultPort, aWatchableThread, aAdapterAddressProvider, this);
        }

        public IWatchable<string> QueryPort { get { return iServer.Port; } }

        public bool SetQueryPort(string aValue)
        {
            return iServer.SetPort(aValue);
        }

        /// <summary>
        /// Backslash, tab, carriage return and line feed are written as \\, \t, \r and \n.
        /// </summary>
        internal static string Escape(string aValue)
        {
            return (aValue ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        public void Process(ITcpStream aStream, Action aCallback)
        {
            aStream.ReadLine((line) =>
            {
                if (line == null)
                {
                    aCallback();
                    return;
                }

                // The closing empty line is written as bytes: WriteLineLf writes nothing for an
                // empty answer (no match), which would leave the client waiting.
                aStream.Write(Encoding.UTF8.GetBytes(Answer(line) + "\n"));
                Process(aStream, aCallback);
            }, Encoding.UTF8);
        }

        private string Answer(string aLine)
        {
            var answer = new StringBuilder();

            try
            {
                IRequest request = iTagManager.DeserialiseRequest(aLine);

                if (request == null)
                {
                    return "error invalid request\n";
                }

                foreach (IDatum datum in iQueryHandler.Query(request))
                {
                    answer.Append(string.Join("\t", datum.Metadata.Select(m => m.Tag.Name + "=" + Escape(m.Value))));
                    answer.Append('\n');
                }
            }
            catch (Exception e)
            {
                return "error " + Escape(e.Message) + "\n";
            }

            return answer.ToString();
        }

        public void Dispose()
        {
            iServer.Dispose();
        }
    }
}
