/*
 * Code-behind for a user control whose only logic is the constructor loading its markup content.
 */
using Odyssey.WPF.Teacher.ViewModels.Startup;
using System.Windows;
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Startup
{
    /// <summary>
    /// 선생님 로그인 화면
    /// </summary>
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
