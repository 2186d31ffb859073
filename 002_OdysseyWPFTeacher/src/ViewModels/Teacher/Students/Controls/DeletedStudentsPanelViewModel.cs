/*
 * Keeps the list of deleted students from StudentApiClient, a search-filtered view of it and the
 * current selection. LoadAsync replaces AllStudents, refreshes TotalCount and the filtered list,
 * and tries to keep the previous selection by id. SearchText changes filter AllStudents into
 * VisibleStudents by name or student code, ignoring case. Selection changes go out through
 * SelectedStudentChanged, which receives null when the selection is cleared.
 */
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls
{
    public class DeletedStudentsPanelViewModel : BaseViewModel
    {
        private readonly StudentApiClient _studentApi;

        public ObservableCollection<StudentRow> AllStudents { get; } = new ObservableCollection<StudentRow>();
        public ObservableCollection<StudentRow> VisibleStudents { get; } = new ObservableCollection<StudentRow>();

        private string _searchText = string.Empty;
        private string _statusMessage = string.Empty;

        public DeletedStudentsPanelViewModel(StudentApiClient studentApi)
        {
            _studentApi = studentApi;
            SelectStudentCommand = new RelayCommand<StudentRow>(OnSelectStudent);
        }

        private StudentRow _selectedStudent;
        public StudentRow SelectedStudent
        {
            get => _selectedStudent;
            private set => SetProperty(ref _selectedStudent, value);
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText == value) return;
                _searchText = value;
                OnPropertyChanged();
                ApplySearch();
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Computed from AllStudents and not stored, so LoadAsync raises its change notification by
        /// hand.
        /// </summary>
        public int TotalCount => AllStudents.Count;

        public event Action<StudentInfo> SelectedStudentChanged;

        public RelayCommand<StudentRow> SelectStudentCommand { get; }

        public async Task LoadAsync()
        {
            // Kept by id because the reload creates new StudentRow objects.
            var prevSelectedId = SelectedStudent?.StudentId;

            AllStudents.Clear();
            VisibleStudents.Clear();

            // A load failure is shown in StatusMessage and leaves an empty list; the exception is
            // not rethrown. A successful load clears an earlier failure message.
            try
            {
                var students = await _studentApi.GetDeletedStudentsAsync();
                foreach (var s in students)
                    AllStudents.Add(new StudentRow(s));
                StatusMessage = string.Empty;
            }
            catch (Exception ex)
            {
                StatusMessage = "탈락 회원 목록 로드 실패: " + ex.Message;
            }

            OnPropertyChanged(nameof(TotalCount));

            ApplySearch();

            // A student still present after the reload is reselected without an event; otherwise
            // selection clears and listeners get null, which also happens after a failed load.
            if (prevSelectedId.HasValue)
            {
                var restored = AllStudents.FirstOrDefault(s => s.StudentId == prevSelectedId.Value);
                if (restored != null)
                {
                    SelectedStudent = restored;
                    return;
                }
            }

            SelectedStudent = null;
            SelectedStudentChanged?.Invoke(null);
        }

        /// <summary>
        /// An empty or whitespace-only query shows every student; otherwise the trimmed text must
        /// appear in Name or StudentCode, ignoring case.
        /// </summary>
        private void ApplySearch()
        {
            string q = (_searchText ?? string.Empty).Trim();
            VisibleStudents.Clear();

            if (string.IsNullOrEmpty(q))
            {
                foreach (var s in AllStudents)
                    VisibleStudents.Add(s);
                return;
            }

            foreach (var s in AllStudents)
            {
                if (s.Name.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                    s.StudentCode.Contains(q, StringComparison.OrdinalIgnoreCase))
                {
                    VisibleStudents.Add(s);
                }
            }
        }

        private void OnSelectStudent(StudentRow row)
        {
            if (row == null) return;
            // Choosing the student who is already selected (same id) does nothing, so listeners
            // are not told twice.
            if (SelectedStudent?.StudentId == row.StudentId) return;

            SelectedStudent = row;
            SelectedStudentChanged?.Invoke(row.Info);
        }

        /// <summary>
        /// Unlike OnSelectStudent, this notifies listeners every time, even when nothing was
        /// selected.
        /// </summary>
        public void ClearSelection()
        {
            SelectedStudent = null;
            SelectedStudentChanged?.Invoke(null);
        }
    }
}
