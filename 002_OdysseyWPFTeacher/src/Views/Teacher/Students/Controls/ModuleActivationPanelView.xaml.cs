/*
 * Code-behind for the module activation panel; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.Students.Controls
{
    public partial class ModuleActivationPanelView : UserControl
    {
        public ModuleActivationPanelView()
        {
            InitializeComponent();
        }
    }
}
