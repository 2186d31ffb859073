/*
 * Code-behind for a user control whose only logic is the constructor loading its markup content.
 */
using Odyssey.WPF.Teacher.ViewModels.Startup;
using System.Windows;
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Startup
{
    /// <summary>
    /// 선생님 앱 활성화 화면
    /// </summary>
    public partial class ActivationView : UserControl
    {
        public ActivationView()
        {
            InitializeComponent();
        }
    }
}
