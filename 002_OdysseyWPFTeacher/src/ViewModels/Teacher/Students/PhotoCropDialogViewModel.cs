/*
 * Drives a three-step photo dialog for one student: choose a file, position it for cropping, then
 * save it. LoadFile checks the extension and size, decodes the image into a frozen bitmap and
 * moves to Crop. In Crop, PrimaryCommand switches to Saving and raises SaveRequested, so the view
 * can read its transform and call SaveAsync. SaveAsync writes the cropped JPEG on a worker thread,
 * records the file name in the database and raises CloseRequested(true); any failure returns to
 * Crop with a message. Closing, file picking and saving are all requested through events, so the
 * view must subscribe to them.
 */
using Odyssey.WPF.Common.Services.Database;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Helpers;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Odyssey.WPF.Teacher.Services.Photo;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students
{
    public class PhotoCropDialogViewModel : BaseViewModel
    {
        // ── Step 내부 열거형 ──────────────────────────────────
        public enum Step { Dropzone, Crop, Saving }

        // ── 상수 ──────────────────────────────────────────────
        private readonly int _studentId;
        /// <summary>
        /// Used only by SaveAsync, to record the new photo file name after the file has been
        /// written.
        /// </summary>
        private readonly DataDatabaseService _dataDb;
        /// <summary>
        /// Supplies the full path the cropped image is written to.
        /// </summary>
        private readonly IPhotoStorageService _photoStorage;

        /// <summary>
        /// Bounds applied by the CurrentScale setter; a value outside 1.0–4.0 is pinned to the
        /// nearer bound.
        /// </summary>
        public const double MinZoom = 1.0;
        public const double MaxZoom = 4.0;

        // ── 상태 ──────────────────────────────────────────────
        private Step _currentStep = Step.Dropzone;
        public Step CurrentStep
        {
            get => _currentStep;
            // Every property derived from _currentStep is notified here, and both commands
            // re-query CanExecute, because those members read the field directly and would not
            // otherwise refresh. The back command is null-conditional because it stays null until
            // its getter first runs.
            private set
            {
                SetProperty(ref _currentStep, value);
                OnPropertyChanged(nameof(IsDropzoneVisible));
                OnPropertyChanged(nameof(IsCropVisible));
                OnPropertyChanged(nameof(IsSavingVisible));
                OnPropertyChanged(nameof(HeaderTitle));
                OnPropertyChanged(nameof(PrimaryButtonText));
                PrimaryCommand?.RaiseCanExecuteChanged();
                _goBackToDropzoneCommand?.RaiseCanExecuteChanged();
            }
        }

        public bool IsDropzoneVisible => _currentStep == Step.Dropzone;
        public bool IsCropVisible => _currentStep == Step.Crop;
        public bool IsSavingVisible => _currentStep == Step.Saving;

        public string HeaderTitle => _currentStep switch
        {
            Step.Dropzone => "사진 등록",
            Step.Crop => "사진 자르기 — 원하는 영역으로 조정해 주세요",
            Step.Saving => "저장 중",
            _ => "사진 등록"
        };

        public string PrimaryButtonText => _currentStep switch
        {
            Step.Dropzone => "다음",
            Step.Crop => "저장",
            Step.Saving => "저장 중...",
            _ => "다음"
        };

        private string _statusMessage = string.Empty;
        public string StatusMessage
        {
            get => _statusMessage;
            // HasStatusMessage is derived from the same field, so it is notified alongside it.
            set { SetProperty(ref _statusMessage, value); OnPropertyChanged(nameof(HasStatusMessage)); }
        }
        public bool HasStatusMessage => !string.IsNullOrEmpty(_statusMessage);

        private BitmapImage? _loadedBitmap;
        public BitmapImage? LoadedBitmap
        {
            get => _loadedBitmap;
            private set => SetProperty(ref _loadedBitmap, value);
        }

        private double _fitScale = 1.0;
        /// <summary>
        /// Has no clamping; within this class it is only written back to 1.0 by GoBackToDropzone.
        /// </summary>
        public double FitScale
        {
            get => _fitScale;
            set => SetProperty(ref _fitScale, value);
        }

        private double _currentScale = 1.0;
        public double CurrentScale
        {
            get => _currentScale;
            set
            {
                // Out-of-range values are clamped rather than rejected: 0.5 is stored as 1.0 and
                // 5.0 as 4.0, which then shows "400%".
                var clamped = Math.Max(MinZoom, Math.Min(MaxZoom, value));
                SetProperty(ref _currentScale, clamped);
                OnPropertyChanged(nameof(ZoomPercentText));
            }
        }

        /// <summary>
        /// Scale is shown as a whole percentage, e.g. 2.5 becomes "250%".
        /// </summary>
        public string ZoomPercentText => $"{Math.Round(_currentScale * 100)}%";

        // ── 커맨드 ────────────────────────────────────────────
        public RelayCommand CancelCommand { get; }
        public RelayCommand PickFileCommand { get; }
        public RelayCommand PrimaryCommand { get; }

        // ── 이벤트 ────────────────────────────────────────────
        /// <summary>팝업 닫기 요청 (true = 저장 성공)</summary>
        public event Action<bool>? CloseRequested;
        /// <summary>파일 선택창 열기 요청</summary>
        public event Action? PickFileRequested;
        /// <summary>크롭 저장 실행 요청 — View에서 Scale/Translate 값을 읽어 SaveAsync에 넘김</summary>
        public event Action? SaveRequested;

        public PhotoCropDialogViewModel(int studentId, DataDatabaseService dataDb, IPhotoStorageService photoStorage)
        {
            if (studentId <= 0) throw new ArgumentException(
                "Student ID must be positive.", nameof(studentId));
            _studentId = studentId;
            _dataDb = dataDb ?? throw new ArgumentNullException(nameof(dataDb));
            _photoStorage = photoStorage ?? throw new ArgumentNullException(nameof(photoStorage));

            // Cancelling reports false, meaning nothing was saved.
            CancelCommand = new RelayCommand(() =>
            {
                CloseRequested?.Invoke(false);
                return Task.CompletedTask;
            });

            PickFileCommand = new RelayCommand(() =>
            {
                PickFileRequested?.Invoke();
                return Task.CompletedTask;
            });

            // CanExecute mirrors the switch below. In Dropzone it needs a loaded bitmap, and in
            // Saving it reports false, so a bound button is disabled while a save runs.
            PrimaryCommand = new RelayCommand(async () =>
            {
                switch (_currentStep)
                {
                    case Step.Dropzone:
                        // 파일 로드됐으면 Crop으로
                        if (_loadedBitmap != null)
                            CurrentStep = Step.Crop;
                        break;
                    case Step.Crop:
                        // 저장 요청: View에서 Scale/Translate를 읽어 SaveRequested 발행
                        CurrentStep = Step.Saving;
                        StatusMessage = string.Empty;
                        SaveRequested?.Invoke();
                        break;
                }
                await Task.CompletedTask;
            }, () => _currentStep switch
            {
                Step.Dropzone => _loadedBitmap != null,
                Step.Crop => true,
                Step.Saving => false,
                _ => false
            });
        }

        // ── 파일 로드 ──────────────────────────────────────────
        public void LoadFile(string filePath)
        {
            // Clears any earlier error so that only this attempt's outcome is shown.
            StatusMessage = string.Empty;
            try
            {
                // The comparison is case-insensitive, so "PHOTO.JPG" is accepted. A path with no
                // extension yields an empty string and is rejected.
                var ext = Path.GetExtension(filePath).ToLowerInvariant();
                if (ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".webp")
                {
                    StatusMessage = "지원하지 않는 파일 형식입니다. (JPG · PNG · WEBP 만 가능)";
                    return;
                }
                var fi = new FileInfo(filePath);
                if (!fi.Exists) { StatusMessage = "파일을 찾을 수 없습니다."; return; }
                // The limit is 20,971,520 bytes. The message truncates to whole MB, so a
                // 21,000,000-byte file is rejected but reported as 20MB.
                if (fi.Length > 20 * 1024 * 1024)
                {
                    StatusMessage = $"파일 크기가 너무 큽니다. (최대 20MB, 현재 {fi.Length / 1024 / 1024}MB)";
                    return;
                }

                var bitmap = new BitmapImage();
                using (var stream = File.OpenRead(filePath))
                {
                    bitmap.BeginInit();
                    // OnLoad decodes all pixels during EndInit, so the stream can be disposed when
                    // the using block ends without the bitmap losing its data.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                }
                // Freezing makes the bitmap immutable and usable from other threads, which
                // SaveAsync depends on when it hands the bitmap to Task.Run.
                bitmap.Freeze();

                // 배율·슬라이더 리셋
                CurrentScale = 1.0;
                LoadedBitmap = bitmap;
                CurrentStep = Step.Crop;
            }
            catch (NotSupportedException)
            {
                StatusMessage = "이미지 파일을 읽을 수 없습니다. 손상되었거나 지원하지 않는 형식입니다.";
            }
            catch (Exception ex) { StatusMessage = "파일 로드 오류: " + ex.Message; }
        }

        // ── 다시 드롭존으로 (Crop → Dropzone) ─────────────────
        public void GoBackToDropzone()
        {
            // Clearing the bitmap makes PrimaryCommand unavailable in Dropzone until another file
            // is loaded.
            LoadedBitmap = null;
            StatusMessage = string.Empty;
            CurrentScale = 1.0;
            FitScale = 1.0;
            CurrentStep = Step.Dropzone;
        }

        private RelayCommand? _goBackToDropzoneCommand;
        public RelayCommand GoBackToDropzoneCommand
        {
            // Created lazily on first access and enabled only while in Crop.
            get => _goBackToDropzoneCommand ??= new RelayCommand(() => { GoBackToDropzone(); return Task.CompletedTask; },
                () => _currentStep == Step.Crop);
        }

        // ── 저장 ──────────────────────────────────────────────
        /// <summary>
        /// View에서 Image.RenderTransform의 Scale/Translate 값을 읽어 호출합니다.
        /// </summary>
        public async Task SaveAsync(double scale, double translateX, double translateY)
        {
            // Without a bitmap there is nothing to crop. Setting the step to Crop moves the dialog
            // out of Saving.
            if (_loadedBitmap == null)
            {
                StatusMessage = "저장할 사진이 없습니다.";
                CurrentStep = Step.Crop;
                return;
            }

            string? savedFilePath = null;
            // The database stores only this name, e.g. "42.jpg" for student 42, while the storage
            // service supplies the full path.
            var fileName = $"{_studentId}.jpg";
            try
            {
                // The path is set before writing so that, if the write throws, the catch blocks
                // can delete a partial file.
                savedFilePath = _photoStorage.GetPhotoFilePath(_studentId);

                // ① 크롭 후 파일 저장
                await Task.Run(() =>
                    PhotoCropHelper.SaveCropped(_loadedBitmap, scale, translateX, translateY, savedFilePath));
                // Once written, the file is whole and may be the one the database row names, so a
                // later failure keeps it.
                savedFilePath = null;

                // ② DB 경로 갱신
                var updatedAt = DateTime.Now.ToString("o");
                await _dataDb.UpdatePhotoPathAsync(_studentId, fileName, updatedAt);

                // ③ 닫기 (저장 성공)
                CloseRequested?.Invoke(true);
            }
            catch (UnauthorizedAccessException)
            {
                StatusMessage = "사진 폴더에 쓰기 권한이 없습니다. 관리자에게 문의해 주세요.";
                CurrentStep = Step.Crop;
                TryDeletePartialFile(savedFilePath);
            }
            catch (IOException ioEx)
            {
                StatusMessage = "사진 저장 중 오류가 발생했습니다: " + ioEx.Message;
                CurrentStep = Step.Crop;
                TryDeletePartialFile(savedFilePath);
            }
            catch (Exception ex)
            {
                StatusMessage = "저장 실패: " + ex.Message;
                CurrentStep = Step.Crop;
                TryDeletePartialFile(savedFilePath);
            }
        }

        /// <summary>
        /// Does nothing for a null or empty path, and swallows deletion errors so that cleanup
        /// never replaces the message already shown.
        /// </summary>
        private static void TryDeletePartialFile(string? filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;
            try
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch { /* 삭제 실패는 무시 */ }
        }
    }
}
