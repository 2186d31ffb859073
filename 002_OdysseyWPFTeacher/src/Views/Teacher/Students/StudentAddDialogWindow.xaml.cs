/*
 * Code-behind for the add-student dialog. It binds StudentAddDialogViewModel and turns the view
 * model's CloseRequested result into DialogResult before closing, then detaches the handler once
 * the window is closed.
 */
using Odyssey.WPF.Teacher.ViewModels.Teacher.Students;
using System.Windows;

namespace Odyssey.WPF.Teacher.Views.Teacher.Students
{
    public partial class StudentAddDialogWindow : Window
    {
        public StudentAddDialogWindow(StudentAddDialogViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            viewModel.CloseRequested += OnCloseRequested;

            Closed += (_, _) =>
                viewModel.CloseRequested -= OnCloseRequested;
        }

        private void OnCloseRequested(bool result)
        {
            DialogResult = result;
            Close();
        }
    }
}
