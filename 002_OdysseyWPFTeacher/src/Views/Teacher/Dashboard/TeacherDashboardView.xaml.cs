/*
 * Code-behind for the teacher dashboard view; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.Dashboard
{
    public partial class TeacherDashboardView : UserControl
    {
        public TeacherDashboardView()
        {
            InitializeComponent();
        }
    }
}
