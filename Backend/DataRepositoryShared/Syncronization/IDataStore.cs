namespace DataRepositoryShared.Syncronization
{
    /// <summary>
    /// The data store component; the client program hands in the one that runs scripts remotely.
    /// </summary>
    public interface IDataStore
    {
    }
}
