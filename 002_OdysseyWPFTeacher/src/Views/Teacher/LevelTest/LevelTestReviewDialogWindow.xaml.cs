/*
 * Dialog window bound to a level-test review view model: it starts the model's LoadAsync once the
 * window has loaded, and closes itself when the model raises CloseRequested, passing that result
 * on as DialogResult.
 */
using System.Windows;
using Odyssey.WPF.Teacher.ViewModels.Teacher.LevelTest;

namespace Odyssey.WPF.Teacher.Views.Teacher.LevelTest
{
    public partial class LevelTestReviewDialogWindow : Window
    {
        private readonly LevelTestReviewDialogViewModel _viewModel;

        public LevelTestReviewDialogWindow(LevelTestReviewDialogViewModel viewModel)
        {
            InitializeComponent();

            _viewModel = viewModel;
            DataContext = viewModel;

            viewModel.CloseRequested += OnCloseRequested;
            // Unsubscribing on Closed stops the view model's event from keeping a reference to
            // this closed window.
            Closed += (_, _) => viewModel.CloseRequested -= OnCloseRequested;

            Loaded += async (_, _) => await _viewModel.LoadAsync();
        }

        private void OnCloseRequested(bool result)
        {
            // WPF allows DialogResult to be set only when the window was opened with ShowDialog.
            DialogResult = result;
            Close();
        }
    }
}
