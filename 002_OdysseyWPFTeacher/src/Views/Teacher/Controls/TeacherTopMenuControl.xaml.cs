/*
 * Code-behind whose constructor only builds the control's XAML-defined content via
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.Controls
{
    public partial class TeacherTopMenuControl : UserControl
    {
        public TeacherTopMenuControl()
        {
            InitializeComponent();
        }
    }
}
