using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher;

/// <summary>
/// TeacherShellView.xaml에 대한 상호 작용 논리
/// </summary>
public partial class TeacherShellView : UserControl
{
    /// <summary>
    /// This view defines only the XAML layout and has no logic of its own.
    /// </summary>
    public TeacherShellView()
    {
        InitializeComponent();
    }
}
