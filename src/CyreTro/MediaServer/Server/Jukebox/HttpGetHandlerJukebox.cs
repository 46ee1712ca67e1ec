/*
 * Serves the jukebox over HTTP GET through two single-segment paths. "index.html" returns an XHTML
 * page listing every album with its code and track titles. "<code>.dpl" returns the playlist for
 * the album with that code. Album data comes from the code lookup, titles are matched through the
 * tag manager, and playlist XML is written by the playlist writer into a memory buffer that is
 * sent whole. Returning false from any step lets the base class answer 404.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using CyreTro.Http;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server.Jukebox
{
	public class HttpGetHandlerJukebox : HttpGetHandler
	{
		private const int MinCode = 0;
		private const int MaxCode = 99999;
		private const string UriIndex = "index.html";

	    private readonly ITagManager iTagManager;
		private readonly IJukeboxCodeLookup iJukeboxCodeLookup;
		private readonly IPeldevioPlaylistWriter iPeldevioPlaylistWriter;

		/// <summary>
		/// Captures the one to five digits before the "dpl" ending, so "42.dpl" gives "42".
		/// </summary>
		private readonly Regex iUriFragmentRegex = new Regex(@"^(\d{1,5}).dpl$");

		public HttpGetHandlerJukebox(ITagManager aTagManager, IJukeboxCodeLookup aJukeboxCodeLookup, IPeldevioPlaylistWriter aPeldevioPlaylistWriter)
		{
		    iTagManager = aTagManager;
			iJukeboxCodeLookup = aJukeboxCodeLookup;
			iPeldevioPlaylistWriter = aPeldevioPlaylistWriter;
		}

		protected override bool HandleRequestGet(IHttpEnvironment aEnvironment)
		{
			// Only a path with exactly one remaining segment is served. Empty or deeper paths get
			// a 404.
			List<string> fragments = aEnvironment.Remainder.ToList();
			if (fragments.Count != 1)
			{
				return false;
			}
			if (fragments[0] == UriIndex)
			{
				return HandleRequestGetIndex(aEnvironment);
			}

			Match match = iUriFragmentRegex.Match(fragments[0]);
			if (!match.Success)
			{
				return false;
			}
			// At most five digits fit easily in an int, so int.Parse here cannot overflow.
			int presetNum = int.Parse(match.Groups[1].Value);
			if (presetNum < MinCode || presetNum > MaxCode)
			{
				return false;
			}

			return HandleRequestGetPresetByCode(aEnvironment, presetNum);
		}

		private bool HandleRequestGetIndex(IHttpEnvironment aEnvironment)
		{
			IEnumerable<IJukeboxAlbum> albums = iJukeboxCodeLookup.GetAllAlbums();

			MemoryStream stream = new MemoryStream();
			XmlWriter writer = new XmlTextWriter(stream, Encoding.UTF8);

			writer.WriteDocType("html", null, null, null);
			writer.WriteStartElement("html", "http://www.w3.org/1999/xhtml");
			writer.WriteAttributeString("lang", "");
			writer.WriteAttributeString("xml", "lang", null, "");

			writer.WriteStartElement("head");
			writer.WriteElementString("title", "Jukebox Index");
			writer.WriteEndElement();

			writer.WriteStartElement("body");
			foreach (IJukeboxAlbum album in albums)
			{
				WriteAlbumHtml(writer, album);
			}
			writer.WriteEndElement();

			writer.WriteEndElement();
            // Flushing before ToArray makes sure the buffer holds the whole page.
            writer.Flush();

			aEnvironment.FlushSend(stream.ToArray(), "application/xhtml+xml");

			return true;
		}

		private void WriteAlbumHtml(XmlWriter aXmlWriter, IJukeboxAlbum aAlbum)
		{
            aXmlWriter.WriteStartElement("div");

            aXmlWriter.WriteStartElement("section");

            aXmlWriter.WriteElementString("h1", aAlbum.AlbumMetadata.Name);

            aXmlWriter.WriteElementString("p", aAlbum.AlbumMetadata.Artist);

            aXmlWriter.WriteElementString("p", aAlbum.JukeboxCode.ToString());

            aXmlWriter.WriteStartElement("ol");
            foreach (IBrowsableDatum track in aAlbum.Tracks)
            {
                // Uses the first metadatum tagged with the audio title tag, or "-" when the track
                // has none.
                IMetadatum metadatumTitle = track.Metadata.FirstOrDefault(x => x.Tag == iTagManager.Audio.Title);
                string title = metadatumTitle == null ? "-" : metadatumTitle.Value;
                aXmlWriter.WriteElementString("li", title);
            }
            aXmlWriter.WriteEndElement();

            aXmlWriter.WriteEndElement();

            aXmlWriter.WriteEndElement();
		}

		private bool HandleRequestGetPresetByCode(IHttpEnvironment aEnvironment, int aCode)
		{
			IEnumerable<IBrowsableDatum> tracks = iJukeboxCodeLookup.GetAlbumFromCode(aCode);

			// An unknown code has no tracks and gives a 404.
			if (!tracks.Any())
			{
				return false;
			}

			using (MemoryStream stream = new MemoryStream())
			{
				XmlWriterSettings settings = new XmlWriterSettings();
				// UTF-8 without a byte-order mark. Fragment conformance with no XML declaration
				// lets the output start directly with the playlist's root element.
				settings.Encoding = new UTF8Encoding(false);
				settings.ConformanceLevel = ConformanceLevel.Fragment;
				settings.OmitXmlDeclaration = true;
				settings.Indent = true;

				XmlWriter writer = XmlWriter.Create(stream, settings);

				iPeldevioPlaylistWriter.WritePlaylist(writer, tracks);
				// Flush pushes buffered output into the stream. Without it, ToArray could return a
				// truncated playlist.
				writer.Flush();

				byte[] responseAsBytes = stream.ToArray();

				aEnvironment.FlushSend(responseAsBytes, "text/plain");
				
				// For debug only.
				Console.WriteLine(aEnvironment.FullPath);
				Console.WriteLine(@"---RESPONSE START");
				Console.WriteLine(System.Text.Encoding.UTF8.GetString(responseAsBytes));
				Console.WriteLine(@"---RESPONSE END");

				return true;
			}
		}
	}
}
