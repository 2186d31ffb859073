/*
 * Code-behind for the live results popup host; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.LiveResults
{
    public partial class LiveResultsPopupHost : UserControl
    {
        public LiveResultsPopupHost()
        {
            InitializeComponent();
        }
    }
}
