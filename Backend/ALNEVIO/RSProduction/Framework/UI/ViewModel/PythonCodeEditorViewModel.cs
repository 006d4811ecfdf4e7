/*
 * Holds the text of a Python script for an editor view and raises PropertyChanged on every set,
 * even when the text is the same.
 */
using Unity;

namespace ALNEVIO.RSProduction.Framework.UI.ViewModel
{
    /// <summary>
    /// The editor of a Python script.
    /// </summary>
    public class PythonCodeEditorViewModel : ViewModelBase
    {
        private string python;

        public PythonCodeEditorViewModel(IUnityContainer container, string python) : base(container)
        {
            this.python = python;
        }

        public string Python
        {
            get { return python; }
            set
            {
                python = value;
                // The expression form resolves to the name "Python".
                NotifyPropertyChanged(() => Python);
            }
        }
    }
}
