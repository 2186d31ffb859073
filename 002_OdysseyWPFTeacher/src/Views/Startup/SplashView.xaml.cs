using System.Windows;
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Startup
{
    /// <summary>
    /// 선생님 앱 스플래시 화면
    /// </summary>
    public partial class SplashView : UserControl
    {
        /// <summary>
        /// Only loads the XAML; this file sets no DataContext.
        /// </summary>
        public SplashView()
        {
            InitializeComponent();
        }
    }
}
