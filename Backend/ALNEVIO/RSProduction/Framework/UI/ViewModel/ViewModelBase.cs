/*
 * Shared base of the view models: it raises PropertyChanged by name or from a property expression,
 * and can marshal that notification to the UI thread through the container's dispatcher helper.
 * Dispose follows the usual pattern, with an empty virtual Dispose(bool) for derived classes to
 * override.
 */
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using Unity;

namespace ALNEVIO.RSProduction.Framework.UI.ViewModel
{
    /// <summary>
    /// Base of the view models: property change notification, busy state and disposal.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        private readonly IUnityContainer container;
        private bool isBusy;

        protected ViewModelBase(IUnityContainer container)
        {
            this.container = container;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                // Raised on every set, even when the value does not change.
                NotifyPropertyChanged(nameof(IsBusy));
            }
        }

        protected void NotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            // The lambda body must be a plain member access such as () => Python; any other shape
            // throws InvalidCastException.
            NotifyPropertyChanged(((MemberExpression)property.Body).Member.Name);
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            // Handlers run on the calling thread.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Notifies on the UI thread, for changes made on another thread.
        /// </summary>
        protected void NotifyPropertyChangedGUI(string propertyName)
        {
            // IDispatcherHelper is resolved on every call, so it must be registered in the
            // container before this is used.
            container.Resolve<IDispatcherHelper>().Invoke(() => NotifyPropertyChanged(propertyName));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
