using System.Windows.Controls;

namespace Module.WPFUI.Framework.UI.View
{
    /// <summary>
    /// Interaction logic for PowerAnalyzerView.xaml
    /// </summary>
    public partial class PowerAnalyzerView : UserControl, IPowerAnalyzerView
    {
        /// <summary>
        /// Code-behind only loads the XAML; the view model is supplied elsewhere.
        /// </summary>
        public PowerAnalyzerView()
        {
            this.InitializeComponent();
        }
    }
}
