/*
 * Exposes the playlist manager as a network service and keeps its evented state in step with it.
 * Each action parses its text arguments and calls the matching manager member. A null result
 * becomes error 800, so unknown ids surface as action errors. The constructor publishes the
 * current images, metadata and playlist arrays, then registers itself as the manager's listener.
 * From then on, each change notification republishes the affected evented values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Net.Device;
using CyreTro.Net.Device.Providers;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// The stored-playlist service: one action per IPlaylistManager member, same names and
    /// arguments. A playlist comes back as Id, Name, Description and ImageId, a byte array as
    /// base64 and an id list as space-separated numbers. It listens to the manager and keeps the
    /// evented values current.
    /// </summary>
    public class ProviderPlaylistManager : DvProvider, IPlaylistManagerListener
    {
        /// <summary>
        /// Output names shared by every action that returns a playlist; Playlist fills them in this
        /// order.
        /// </summary>
        private static readonly string[] kPlaylist = { "Id", "Name", "Description", "ImageId" };

        private readonly IPlaylistManager iPlaylistManager;

        public ProviderPlaylistManager(DvDeviceStandard aDevice, IPlaylistManager aPlaylistManager)
            : base(aDevice, "cyretro.org", "PlaylistManager", 1)
        {
            iPlaylistManager = aPlaylistManager;
            IPlaylistManager m = aPlaylistManager;
            EnableAction("Name", new string[0], new[] { "Value" }, a => new[] { m.Name });
            EnableAction("MaxPlaylists", new string[0], new[] { "Value" }, a => new[] { m.MaxPlaylists.ToString() });
            EnableAction("MaxTracks", new string[0], new[] { "Value" }, a => new[] { m.MaxTracks.ToString() });
            EnableAction("Token", new string[0], new[] { "Value" }, a => new[] { m.Token.ToString() });
            EnableAction("TokenChanged", new[] { "Token" }, new[] { "Value" }, a => new[] { m.TokenChanged(Uint(a[0])) ? "1" : "0" });
            EnableAction("ImagesXml", new string[0], new[] { "Value" }, a => new[] { m.ImagesXml() });
            EnableAction("Metadata", new string[0], new[] { "Value" }, a => new[] { m.Metadata() });
            EnableAction("IdArray", new[] { "Id" }, new[] { "Array" }, a => new[] { Base64(m.IdArray(Uint(a[0]))) });
            EnableAction("PlaylistIdArray", new string[0], new[] { "Array" }, a => new[] { Base64(m.PlaylistIdArray) });
            EnableAction("PlaylistTokenArray", new string[0], new[] { "Array" }, a => new[] { Base64(m.PlaylistTokenArray) });
            EnableAction("Read", new[] { "Id", "TrackId" }, new[] { "Metadata" }, a => new[] { Checked(m.Read(Uint(a[0]), Uint(a[1]))) });
            EnableAction("ReadList", new[] { "Id", "TrackIdList" }, new[] { "TrackList" }, a => new[] { Checked(m.ReadList(Uint(a[0]), UintList(a[1]))) });
            EnableAction("PlaylistRead", new[] { "Id" }, kPlaylist, a => Playlist(m.PlaylistRead(Uint(a[0]))));
            EnableAction("PlaylistReadList", new[] { "IdList" }, new[] { "PlaylistList" }, a => new[] { Checked(m.PlaylistReadList(UintList(a[0]))) });
            EnableAction("PlaylistSetName", new[] { "Id", "Name" }, kPlaylist, a => Playlist(m.PlaylistSetName(Uint(a[0]), a[1])));
            EnableAction("PlaylistSetDescription", new[] { "Id", "Description" }, kPlaylist, a => Playlist(m.PlaylistSetDescription(Uint(a[0]), a[1])));
            EnableAction("PlaylistSetImageId", new[] { "Id", "ImageId" }, kPlaylist, a => Playlist(m.PlaylistSetImageId(Uint(a[0]), Uint(a[1]))));
            EnableAction("PlaylistInsert", new[] { "AfterId", "Name", "Description", "ImageId" }, kPlaylist, a => Playlist(m.PlaylistInsert(Uint(a[0]), a[1], a[2], Uint(a[3]))));
            EnableAction("PlaylistDelete", new[] { "Id" }, kPlaylist, a => Playlist(m.PlaylistDelete(Uint(a[0]))));
            EnableAction("PlaylistMove", new[] { "Id", "AfterId" }, kPlaylist, a => Playlist(m.PlaylistMove(Uint(a[0]), Uint(a[1]))));
            // Insert has its own method because it returns the track id as a fifth output after
            // the playlist fields.
            EnableAction("Insert", new[] { "Id", "AfterId", "Metadata" }, kPlaylist.Concat(new[] { "TrackId" }).ToArray(), Insert);
            EnableAction("Delete", new[] { "Id", "TrackId" }, kPlaylist, a => Playlist(m.Delete(Uint(a[0]), Uint(a[1]))));
            EnableAction("DeleteAll", new[] { "Id" }, kPlaylist, a => Playlist(m.DeleteAll(Uint(a[0]))));
            // The evented values are set before listening starts, so subscribers see the current
            // state from the beginning.
            ImagesChanged();
            MetadataChanged();
            PlaylistsChanged();
            // Nothing else listens to the manager.
            aPlaylistManager.SetListener(this);
        }

        private string[] Insert(string[] aArgs)
        {
            uint trackId;
            IPlaylist playlist = iPlaylistManager.Insert(Uint(aArgs[0]), Uint(aArgs[1]), aArgs[2], out trackId);
            // A refused insert makes Playlist throw error 800, so a track id of 0 never reaches
            // the caller.
            return Playlist(playlist).Concat(new[] { trackId.ToString() }).ToArray();
        }

        private static uint Uint(string aValue)
        {
            uint value;
            // Negative, empty or out-of-range text fails uint.TryParse and becomes error 402.
            if (!uint.TryParse(aValue, out value))
            {
                throw new ActionError(402, "Invalid Args");
            }
            return value;
        }

        private static IList<uint> UintList(string aValue)
        {
            // Spaces and commas both act as separators. "3, 5" gives [3, 5], empty text gives an
            // empty list, and any non-number gives error 402.
            return aValue.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Uint).ToList();
        }

        private static string Base64(byte[] aValue)
        {
            if (aValue == null)
            {
                // Of the manager's byte arrays, only IdArray returns null, for an unknown
                // playlist.
                throw new ActionError(800, "Invalid id");
            }
            return Convert.ToBase64String(aValue);
        }

        /// <summary>
        /// The manager gives null for an unknown id.
        /// </summary>
        private static string Checked(string aValue)
        {
            if (aValue == null)
            {
                throw new ActionError(800, "Invalid id");
            }
            return aValue;
        }

        private static string[] Playlist(IPlaylist aPlaylist)
        {
            if (aPlaylist == null)
            {
                throw new ActionError(800, "Invalid id");
            }
            // The values follow the order of kPlaylist.
            return new[] { aPlaylist.Id.ToString(), aPlaylist.Name, aPlaylist.Description, aPlaylist.ImageId.ToString() };
        }

        public void ImagesChanged()
        {
            SetProperty("ImagesXml", iPlaylistManager.ImagesXml());
        }

        public void MetadataChanged()
        {
            SetProperty("Metadata", iPlaylistManager.Metadata());
        }

        public void PlaylistsChanged()
        {
            // The token and both arrays are sent together, so a subscriber can compare each
            // playlist's token with the value it held before.
            SetProperty("Token", iPlaylistManager.Token.ToString());
            SetProperty("IdArray", Base64(iPlaylistManager.PlaylistIdArray));
            SetProperty("TokenArray", Base64(iPlaylistManager.PlaylistTokenArray));
        }

        public void PlaylistChanged()
        {
            // A track change moves the playlist's token, so republishing the playlist-list values
            // covers it.
            PlaylistsChanged();
        }

        public override void Dispose()
        {
            // Detaches the provider, so the manager stops calling into it.
            iPlaylistManager.SetListener(null);
        }
    }
}
