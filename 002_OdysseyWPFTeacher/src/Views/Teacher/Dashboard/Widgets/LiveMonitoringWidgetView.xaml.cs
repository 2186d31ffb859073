/*
 * Code-behind whose constructor only builds the control's XAML-defined content via
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.Dashboard.Widgets
{
    public partial class LiveMonitoringWidgetView : UserControl
    {
        public LiveMonitoringWidgetView()
        {
            InitializeComponent();
        }
    }
}
