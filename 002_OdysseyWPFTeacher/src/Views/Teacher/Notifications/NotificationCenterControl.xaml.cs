/*
 * Code-behind for the notification center control; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.Notifications
{
    public partial class NotificationCenterControl : UserControl
    {
        public NotificationCenterControl()
        {
            InitializeComponent();
        }
    }
}
