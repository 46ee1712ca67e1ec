/*
 * Describes one Windows session by id, user name and console flag, with a text form used in log
 * lines.
 */
namespace peldevio.co.uk
{
    public class UserSession
    {
        public UserSession()
        {
        }

        public string Username { get; set; }
        public int SessionId { get; set; }
        public bool IsConsole { get; set; }

        public override string ToString()
        {
            return "Session Id: " + SessionId + ", Username: " + Username + ", IsConsole: " + IsConsole;
        }
    }
}
