/*
 * Code-behind for the diagnosis page view; it only loads its XAML content.
 */
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.Diagnosis
{
    public partial class DiagnosisPageView : UserControl
    {
        public DiagnosisPageView()
        {
            InitializeComponent();
        }
    }
}
