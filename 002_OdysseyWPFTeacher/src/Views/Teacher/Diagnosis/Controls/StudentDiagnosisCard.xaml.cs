/*
 * Code-behind for a student diagnosis card; it only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.Diagnosis.Controls
{
    public partial class StudentDiagnosisCard : UserControl
    {
        public StudentDiagnosisCard()
        {
            InitializeComponent();
        }
    }
}
