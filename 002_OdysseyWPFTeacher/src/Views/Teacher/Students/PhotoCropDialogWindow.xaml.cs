/*
 * Code-behind for a photo crop dialog bound to PhotoCropDialogViewModel. A picked or dropped file
 * goes to LoadFile. When the view model reports a new LoadedBitmap or CurrentScale, the window
 * applies that scale to the image transforms and recenters it. Mouse drag pans the image within
 * limits set by the scale, and the wheel changes CurrentScale. On SaveRequested, the on-screen
 * scale and pan offsets are handed back to SaveAsync. All handlers are detached when the window
 * closes.
 */
using Microsoft.Win32;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Students;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Odyssey.WPF.Teacher.Views.Teacher.Students
{
    public partial class PhotoCropDialogWindow : Window
    {
        private readonly PhotoCropDialogViewModel _viewModel;

        /// <summary>
        /// The 300-wide crop square sits centered in the 400-wide stage, so each edge is inset by
        /// (400 - 300) / 2 = 50.
        /// </summary>
        private const double StageSize = 400.0;
        private const double CropWindowSize = 300.0;
        private const double CropLeft = 50.0;
        private const double CropTop = 50.0;
        private const double CropRight = 350.0;
        private const double CropBottom = 350.0;

        /// <summary>
        /// Drag state: the pointer position and translation captured at mouse-down, so each move is
        /// measured from the drag origin.
        /// </summary>
        private bool _isDragging;
        private Point _dragStartPoint;
        private double _dragStartTranslateX;
        private double _dragStartTranslateY;

        public PhotoCropDialogWindow(PhotoCropDialogViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;

            viewModel.CloseRequested += OnCloseRequested;
            viewModel.PickFileRequested += OnPickFileRequested;
            viewModel.SaveRequested += OnSaveRequested;

            viewModel.PropertyChanged += OnViewModelPropertyChanged;

            Closed += (_, _) =>
            {
                viewModel.CloseRequested -= OnCloseRequested;
                viewModel.PickFileRequested -= OnPickFileRequested;
                viewModel.SaveRequested -= OnSaveRequested;
                viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            };
        }

        /// <summary>
        /// Only two property names are acted on, and every other change is ignored.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(PhotoCropDialogViewModel.LoadedBitmap):
                    if (_viewModel.LoadedBitmap is not null)
                        ApplyInitialFit(_viewModel.LoadedBitmap);
                    break;

                case nameof(PhotoCropDialogViewModel.CurrentScale):
                    ApplyScaleAndCenter();
                    break;
            }
        }

        /// <summary>
        /// Resets FitScale to 1.0 and recenters using whatever CurrentScale currently holds.
        /// </summary>
        private void ApplyInitialFit(System.Windows.Media.Imaging.BitmapImage bmp)
        {
            _viewModel.FitScale = 1.0;
            ApplyScaleAndCenter();
        }

        /// <summary>
        /// Every scale change also zeroes the pan, so zooming after a drag puts the image back in
        /// the center.
        /// </summary>
        private void ApplyScaleAndCenter()
        {
            if (_viewModel.LoadedBitmap is null) return;

            ImageScale.ScaleX = _viewModel.CurrentScale;
            ImageScale.ScaleY = _viewModel.CurrentScale;
            ImageTranslate.X = 0;
            ImageTranslate.Y = 0;
        }

        /// <summary>
        /// Limits the pan so the scaled image can move at most half the growth beyond the crop
        /// size. At scale 1.5, maxOffset is 150 * 0.5 = 75, so tx = 120 becomes 75. At scale 1 or
        /// below, maxOffset is 0 and the image cannot move.
        /// </summary>
        private (double tx, double ty) ClampTranslate(double tx, double ty)
        {
            if (_viewModel.LoadedBitmap is null) return (tx, ty);

            var scale = _viewModel.CurrentScale;

            double maxOffset = (CropWindowSize / 2.0 * (scale - 1));

            if (maxOffset < 0) maxOffset = 0;

            return (
                Math.Max(-maxOffset, Math.Min(maxOffset, tx)),
                Math.Max(-maxOffset, Math.Min(maxOffset, ty))
            );
        }

        private void OnCloseRequested(bool result)
        {
            DialogResult = result;
            Close();
        }

        /// <summary>
        /// This is async void because it is an event handler, and it reads the transform values at
        /// the moment Save is requested.
        /// </summary>
        private async void OnSaveRequested()
        {
            double scale = _viewModel.CurrentScale;
            double tx = ImageTranslate.X;
            double ty = ImageTranslate.Y;

            await _viewModel.SaveAsync(scale, tx, ty);
        }

        private void OnPickFileRequested()
        {
            var dialog = new OpenFileDialog
            {
                Title = "사진 파일 선택",
                Filter = "이미지 파일 (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp",
                CheckFileExists = true,
                Multiselect = false
            };

            // LoadFile runs only when the user confirms and a file name came back.
            if (dialog.ShowDialog(this) == true && !string.IsNullOrEmpty(dialog.FileName))
                _viewModel.LoadFile(dialog.FileName);
        }

        private void DropzoneBorder_DragEnter(object sender, DragEventArgs e)
        {
            // The border highlight is only shown for drops this dialog would accept.
            if (TryGetSingleFilePath(e, out _))
            {
                e.Effects = DragDropEffects.Copy;
                DropzoneBorder.BorderBrush = Brushes.DodgerBlue;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void DropzoneBorder_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = TryGetSingleFilePath(e, out _) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void DropzoneBorder_DragLeave(object sender, DragEventArgs e)
        {
            // Restores the resting border color after the highlight set in DragEnter.
            DropzoneBorder.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#45475A")!;
            e.Handled = true;
        }

        private void DropzoneBorder_Drop(object sender, DragEventArgs e)
        {
            // The border is reset before the path check, so the highlight clears even when the
            // drop is rejected.
            DropzoneBorder.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#45475A")!;
            if (TryGetSingleFilePath(e, out var filePath))
                _viewModel.LoadFile(filePath);
            e.Handled = true;
        }

        /// <summary>
        /// Accepts exactly one dropped path that names an existing file. Two or more files, or a
        /// folder, for which File.Exists is false, return false with an empty path.
        /// </summary>
        private static bool TryGetSingleFilePath(DragEventArgs e, out string filePath)
        {
            filePath = string.Empty;
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return false;

            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files is null || files.Length != 1) return false;

            if (!File.Exists(files[0])) return false;

            filePath = files[0];
            return true;
        }

        private void StageCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging needs a loaded image, because without one there is nothing to pan.
            if (_viewModel.LoadedBitmap is null) return;

            _isDragging = true;
            _dragStartPoint = e.GetPosition(StageCanvas);
            _dragStartTranslateX = ImageTranslate.X;
            _dragStartTranslateY = ImageTranslate.Y;
            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving even when the
            // pointer leaves the canvas mid-drag.
            StageCanvas.CaptureMouse();
            StageCanvas.Cursor = Cursors.SizeAll;
            e.Handled = true;
        }

        private void StageCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging || _viewModel.LoadedBitmap is null) return;

            var current = e.GetPosition(StageCanvas);
            double dx = current.X - _dragStartPoint.X;
            double dy = current.Y - _dragStartPoint.Y;

            // The offset is taken from the start values rather than added step by step. Example:
            // starting at tx 0, a 100-pixel drag at scale 1.5 gives 100, which is clamped to 75.
            double newTx = _dragStartTranslateX + dx;
            double newTy = _dragStartTranslateY + dy;

            var (clampedTx, clampedTy) = ClampTranslate(newTx, newTy);
            ImageTranslate.X = clampedTx;
            ImageTranslate.Y = clampedTy;
        }

        private void StageCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ignores button-up events that were not preceded by a drag started on this canvas.
            if (!_isDragging) return;
            _isDragging = false;
            StageCanvas.ReleaseMouseCapture();
            StageCanvas.Cursor = Cursors.Arrow;
            e.Handled = true;
        }

        private void StageCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_viewModel.LoadedBitmap is null) return;

            // One standard wheel notch reports 120, giving 0.1 scale per notch, so one notch up
            // moves 1.0 to 1.1.
            double delta = e.Delta / 120.0 * 0.1;
            _viewModel.CurrentScale += delta;
            e.Handled = true;
        }
    }
}
