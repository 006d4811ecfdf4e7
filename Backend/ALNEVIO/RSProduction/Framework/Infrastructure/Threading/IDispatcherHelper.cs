using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Threading
{
    /// <summary>
    /// Runs an action on the UI thread.
    /// </summary>
    public interface IDispatcherHelper
    {
        void Invoke(Action action);
    }
}
