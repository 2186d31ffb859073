/*
 * Code-behind whose constructor only builds the control's XAML-defined content through
 * InitializeComponent, nothing more.
 */
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.Dashboard.Widgets
{
    public partial class HeadquartersNoticeWidgetView : UserControl
    {
        public HeadquartersNoticeWidgetView()
        {
            InitializeComponent();
        }
    }
}
