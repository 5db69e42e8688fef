namespace Sync.Library
{
    /// <summary>
    /// A server to sync with main, and its setup: the tables, each with the columns it syncs and
    /// the names they have on that server. SyncForm saves it as attributes of the stored XML.
    /// </summary>
    public class Server
    {
        public string Description { get; set; } = "";
        public string IP { get; set; } = "";
        public string Port { get; set; } = "";
        public string InstanceName { get; set; } = "";
        public string UserID { get; set; } = "";
        public string Password { get; set; } = "";
        public string DBName { get; set; } = "";
        public Tables Tables { get; set; } = new Tables();
    }
}
