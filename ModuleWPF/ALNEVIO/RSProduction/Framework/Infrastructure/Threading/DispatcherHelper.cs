using System;
using System.Windows;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.Threading
{
    /// <summary>
    /// Runs actions on the WPF application's UI thread.
    /// </summary>
    public class DispatcherHelper : IDispatcherHelper
    {
        public void Invoke(Action action)
        {
            Application.Current.Dispatcher.Invoke(action);
        }
    }
}
