namespace DataRepositoryShared.Syncronization.RSClient
{
    /// <summary>
    /// The sync state of a client: its counts of changes not yet saved on the server.
    /// </summary>
    public class SyncStatusMessage
    {
        public bool LocalOnly { get; set; }
        public long NumberOfPendingChanges { get; set; }
        public long NumberOfErrorChanges { get; set; }
        public long NumberOfOverdueChanges { get; set; }
        public long LongestChangeDelaySeconds { get; set; }
        public bool ConnectionActive { get; set; }
    }
}
