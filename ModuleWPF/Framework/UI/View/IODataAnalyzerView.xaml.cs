using System.Windows.Controls;

namespace Module.WPFUI.Framework.UI.View
{
    /// <summary>
    /// Interaction logic for IODataAnalyzerView.xaml
    /// </summary>
    public partial class IODataAnalyzerView : UserControl, IIODataAnalyzerView
    {
        /// <summary>
        /// Code-behind only loads the XAML; the view model is supplied elsewhere.
        /// </summary>
        public IODataAnalyzerView()
        {
            this.InitializeComponent();
        }
    }
}
