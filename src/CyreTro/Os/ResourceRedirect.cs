/*
 * Two resources whose bytes are a site-relative path with the MIME type redirect/uri. For app foo,
 * ResourceRedirectApp holds /os/res/foo/index.html and ResourceRedirectLogin holds the login app's
 * page with that path as its query.
 */
using System.Text;

using CyreTro.Os.App;

namespace CyreTro.Os
{
    public class ResourceRedirectLogin : IXappResource
    {
        private byte[] iBytes;

        public ResourceRedirectLogin(string aApp)
        {
            iBytes = Encoding.ASCII.GetBytes(string.Format("/os/res/cyretro.org.login/index.html?/os/res/{0}/index.html", aApp));
        }

        public string MimeType { get { return "redirect/uri"; } }

        public byte[] Bytes { get { return iBytes; } }
    }

    public class ResourceRedirectApp : IXappResource
    {
        private byte[] iBytes;

        public ResourceRedirectApp(string aApp)
        {
            iBytes = Encoding.ASCII.GetBytes(string.Format("/os/res/{0}/index.html", aApp));
        }

        public string MimeType { get { return "redirect/uri"; } }

        public byte[] Bytes { get { return iBytes; } }
    }
}
