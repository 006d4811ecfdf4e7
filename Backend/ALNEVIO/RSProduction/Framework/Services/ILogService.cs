/*
 * Declares how log directories are found from the local data store; Log builds its file path with
 * GetLogDirectory.
 */
using ALNEVIO.RSProduction.Framework.UI.Data;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public interface ILogService
    {
        string GetLogBaseDirectory(ILocalDataStore settings);
        string GetLogDirectory(ILocalDataStore settings);
    }
}
