/*
 * Code-behind for the student overview tab, which only loads its XAML.
 */
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.Students.Tabs
{
    public partial class StudentOverviewTabView : UserControl
    {
        public StudentOverviewTabView()
        {
            InitializeComponent();
        }
    }
}
