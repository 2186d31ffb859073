/*
 * Code-behind whose constructor only builds the control's XAML-defined content via
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.CodeIssue
{
    public partial class StudentCodeIssueView : UserControl
    {
        public StudentCodeIssueView()
        {
            InitializeComponent();
        }
    }
}
