/*
 * Code-behind for the student workspace view, which only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.Students
{
    public partial class StudentWorkspaceView : System.Windows.Controls.UserControl
    {
        public StudentWorkspaceView()
        {
            InitializeComponent();
        }
    }
}
