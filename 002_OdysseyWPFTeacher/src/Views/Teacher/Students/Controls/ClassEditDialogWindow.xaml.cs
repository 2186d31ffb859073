/*
 * Code-behind for a modal dialog bound to ClassEditDialogViewModel. When the view model raises
 * CloseRequested with a result, the window sets DialogResult and closes. Day buttons flip the
 * IsSelected flag of the DayToggleItem they are bound to.
 */
using Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls;
using System.Windows;
using System.Windows.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.Students.Controls
{
    public partial class ClassEditDialogWindow : Window
    {
        private readonly ClassEditDialogViewModel _viewModel;

        public ClassEditDialogWindow(ClassEditDialogViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;

            viewModel.CloseRequested += OnCloseRequested;

            // Unsubscribing on close stops the view model from keeping a reference to this closed
            // window through its event.
            Closed += (_, _) =>
                viewModel.CloseRequested -= OnCloseRequested;
        }

        private void OnCloseRequested(bool result)
        {
            DialogResult = result;
            Close();
        }

        private void DayToggleButton_Click(object sender, RoutedEventArgs e)
        {
            // The pattern match skips clicks from anything other than a Button whose DataContext
            // is a DayToggleItem.
            if (sender is Button { DataContext: DayToggleItem day })
            {
                day.IsSelected = !day.IsSelected;
            }
        }
    }
}
