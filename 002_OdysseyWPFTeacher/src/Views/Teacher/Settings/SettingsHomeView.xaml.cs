/*
 * Code-behind for the settings home view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.Settings
{
    public partial class SettingsHomeView : UserControl
    {
        public SettingsHomeView()
        {
            InitializeComponent();
        }
    }
}
