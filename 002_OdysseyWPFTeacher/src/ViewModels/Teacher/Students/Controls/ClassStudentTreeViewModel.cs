/*
 * Holds a two-level tree of classes and their students for a WPF view, loaded from the class and
 * student API clients and kept in step with later edits. Nodes is the full tree, and ApplySearch
 * rebuilds VisibleNodes and each node's FilteredStudents from it. Each method here that changes
 * Nodes or a node's Students calls ApplySearch afterwards so the visible tree follows. Create,
 * delete, move and reorder call the API first and change the local tree only when the result
 * reports success; otherwise they show a warning box. Selection changes go out through
 * SelectedStudentChanged, and the add-student button only raises AddStudentRequested.
 */
using Microsoft.Extensions.DependencyInjection;
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;
using Odyssey.WPF.Teacher.Views.Teacher.Students.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls
{
    public class ClassStudentTreeViewModel : BaseViewModel
    {
        private readonly ClassApiClient _classApi;
        private readonly StudentApiClient _studentApi;
        private readonly IServiceProvider _services;

        public ObservableCollection<ClassNode> Nodes { get; } = new ObservableCollection<ClassNode>();
        /// <summary>
        /// The subset of Nodes shown under the current search, in Nodes order; ApplySearch rebuilds
        /// it, and other code only clears it.
        /// </summary>
        public ObservableCollection<ClassNode> VisibleNodes { get; } = new ObservableCollection<ClassNode>();

        private string _searchText = string.Empty;
        private string _statusMessage = string.Empty;

        /// <summary>
        /// The IsExpanded value of each class, keyed by ClassId, saved when a non-empty search
        /// begins and restored when the search is cleared; it is null whenever the last ApplySearch
        /// ran with an empty query.
        /// </summary>
        private Dictionary<int, bool> _expandedBackup;

        public ClassStudentTreeViewModel(
            ClassApiClient classApi,
            StudentApiClient studentApi,
            IServiceProvider services)
        {
            _classApi = classApi;
            _studentApi = studentApi;
            _services = services;

            SelectStudentCommand = new RelayCommand<StudentRow>(OnSelectStudent);
            ToggleClassCommand = new RelayCommand<ClassNode>(OnToggleClass);
            EditClassCommand = new RelayCommand<ClassNode>(async n => await OnEditClassAsync(n));
            DeleteClassCommand = new RelayCommand<ClassNode>(async n => await OnDeleteClassAsync(n));
            AddClassCommand = new RelayCommand(OnAddClassAsync, canExecute: null);
            AddStudentCommand = new RelayCommand(OnAddStudentClicked);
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
                // Equal text returns early, so setting the same value does not rebuild the tree;
                // any real change filters at once.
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

        public event Action<StudentInfo> SelectedStudentChanged;
        public event Action AddStudentRequested;

        public RelayCommand<StudentRow> SelectStudentCommand { get; }
        public RelayCommand<ClassNode> ToggleClassCommand { get; }
        public RelayCommand AddClassCommand { get; }
        public RelayCommand<ClassNode> EditClassCommand { get; }
        public RelayCommand<ClassNode> DeleteClassCommand { get; }
        public RelayCommand AddStudentCommand { get; }

        public async Task LoadAsync()
        {
            // The selected id is kept before clearing because the reload builds new StudentRow
            // objects, which can only be matched by id.
            var prevSelectedId = SelectedStudent?.StudentId;

            Nodes.Clear();
            VisibleNodes.Clear();

            // Classes are fetched before students because each student is attached to its class
            // node through byClassId.
            var classes = await _classApi.GetAllAsync();
            var students = await _studentApi.GetAllStudentsAsync();

            var byClassId = new Dictionary<int, ClassNode>();

            foreach (var c in classes)
            {
                var node = new ClassNode(c);
                Nodes.Add(node);
                byClassId[c.ClassId] = node;
            }

            foreach (var s in students)
            {
                // Students whose ClassId matches no loaded class are left out of the tree.
                if (byClassId.TryGetValue(s.ClassId, out var classNode))
                    classNode.Students.Add(new StudentRow(s));
            }

            ApplySearch();

            // If the same student still exists, selection moves to the new row without raising
            // SelectedStudentChanged; otherwise selection clears and listeners get null.
            if (prevSelectedId.HasValue)
            {
                var restored = FindStudentById(prevSelectedId.Value);
                if (restored != null)
                {
                    SelectedStudent = restored;
                    return;
                }
            }

            SelectedStudent = null;
            SelectedStudentChanged?.Invoke(null);
        }

        private static StudentInfo ToInfo(StudentRow row) => row?.Info;

        /// <summary>
        /// Linear search over every class's full Students list, not the filtered one, returning the
        /// first match or null.
        /// </summary>
        private StudentRow FindStudentById(int studentId)
        {
            foreach (var node in Nodes)
            {
                foreach (var s in node.Students)
                {
                    if (s.StudentId == studentId) return s;
                }
            }
            return null;
        }

        /// <summary>
        /// An empty or whitespace-only query shows every class, including empty ones, with all its
        /// students. A non-empty query keeps only classes that have a student whose Name or
        /// StudentCode contains the trimmed text, ignoring case, and expands them. Example: " s01 "
        /// trims to "s01" and matches a student coded "S01-3", so that class is shown expanded with
        /// only the matching rows, while a class with no match is hidden.
        /// </summary>
        private void ApplySearch()
        {
            string q = (_searchText ?? string.Empty).Trim();

            VisibleNodes.Clear();

            if (string.IsNullOrEmpty(q))
            {
                foreach (var node in Nodes)
                {
                    node.FilteredStudents.Clear();
                    foreach (var s in node.Students)
                        node.FilteredStudents.Add(s);
                    VisibleNodes.Add(node);
                }

                // Restoring goes by ClassId, so a class added during the search has no entry and
                // keeps the expansion it got while filtered.
                if (_expandedBackup != null)
                {
                    foreach (var node in Nodes)
                    {
                        if (_expandedBackup.TryGetValue(node.ClassId, out bool wasExpanded))
                            node.IsExpanded = wasExpanded;
                    }
                    _expandedBackup = null;
                }
                return;
            }

            // The snapshot is taken only on the first non-empty query, so refining the search does
            // not overwrite the pre-search state with the forced expansions below.
            if (_expandedBackup == null)
            {
                _expandedBackup = new Dictionary<int, bool>();
                foreach (var node in Nodes)
                    _expandedBackup[node.ClassId] = node.IsExpanded;
            }

            foreach (var node in Nodes)
            {
                node.FilteredStudents.Clear();

                foreach (var s in node.Students)
                {
                    bool nameMatch = s.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
                    bool codeMatch = s.StudentCode.Contains(q, StringComparison.OrdinalIgnoreCase);
                    if (nameMatch || codeMatch)
                        node.FilteredStudents.Add(s);
                }

                if (node.FilteredStudents.Count > 0)
                {
                    node.IsExpanded = true;
                    VisibleNodes.Add(node);
                }
            }
        }

        private void OnSelectStudent(StudentRow row)
        {
            if (row == null) return;
            // Choosing the student who is already selected (same id) does nothing, so listeners
            // are not told twice about one selection.
            if (SelectedStudent?.StudentId == row.StudentId) return;

            SelectedStudent = row;
            SelectedStudentChanged?.Invoke(row.Info);
        }

        private void OnToggleClass(ClassNode node)
        {
            if (node == null) return;
            node.IsExpanded = !node.IsExpanded;
        }

        /// <summary>
        /// The new class is created with the schedule returned by GetLastScheduleAsync. On failure
        /// the server's message is shown, or a fixed fallback text when it is null. The new node is
        /// appended at the end of Nodes; under an active search it stays hidden because it has no
        /// students.
        /// </summary>
        private async Task OnAddClassAsync()
        {
            var lastDays = await _classApi.GetLastScheduleAsync();

            var result = await _classApi.CreateAsync(lastDays);

            if (!result.IsSuccess || result.Value == null)
            {
                StatusMessage = result.Message ?? "반 생성에 실패했습니다.";
                MessageBox.Show(StatusMessage, "오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var newNode = new ClassNode(result.Value);
            Nodes.Add(newNode);
            ApplySearch();
        }

        private async Task OnEditClassAsync(ClassNode node)
        {
            // System classes cannot be edited. The dialog's view model comes from the service
            // provider and starts with the class's current name and schedule.
            if (node == null || node.IsSystem) return;

            var dialogVm = _services.GetRequiredService<ClassEditDialogViewModel>();
            dialogVm.Load(node.ClassId, node.Name, node.ScheduleDays);

            var dialog = new ClassEditDialogWindow(dialogVm) { Owner = Application.Current.MainWindow };
            // The node is changed only when the dialog returns true, and then it takes the
            // dialog's NewName and NewScheduleDays.
            if (dialog.ShowDialog() != true) return;

            node.Name = dialogVm.NewName;
            node.ScheduleDays = dialogVm.NewScheduleDays;
            await Task.CompletedTask;
        }

        private async Task OnDeleteClassAsync(ClassNode node)
        {
            // The system class cannot be deleted, and the confirmation text adds the student count
            // when the class is not empty.
            if (node == null || node.IsSystem) return;

            string msg = node.Students.Count > 0
                ? $"반 '{node.Name}' 을(를) 삭제하시겠습니까?\n소속 학생 {node.Students.Count}명은 '미배정' 반으로 이동됩니다."
                : $"반 '{node.Name}' 을(를) 삭제하시겠습니까?";

            if (MessageBox.Show(msg, "반 삭제", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                != MessageBoxResult.OK) return;

            var result = await _classApi.DeleteAsync(node.ClassId);
            if (!result.IsSuccess)
            {
                StatusMessage = result.Message ?? "반 삭제에 실패했습니다.";
                MessageBox.Show(StatusMessage, "오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // After the server confirms, the class's students are added to the first system node
            // with their ClassId rewritten; with no system node they go away with the removed
            // class.
            var unclassified = Nodes.FirstOrDefault(n => n.IsSystem);
            if (unclassified != null)
            {
                foreach (var s in node.Students.ToList())
                {
                    s.ClassId = unclassified.ClassId;
                    unclassified.Students.Add(s);
                }
            }

            Nodes.Remove(node);
            ApplySearch();
        }

        private void OnAddStudentClicked()
        {
            AddStudentRequested?.Invoke();
        }

        public void OnStudentAdded(StudentInfo student)
        {
            // A student whose ClassId matches no loaded class is ignored.
            var node = Nodes.FirstOrDefault(n => n.ClassId == student.ClassId);
            if (node == null) return;

            node.Students.Add(new StudentRow(student));
            ApplySearch();
        }

        public void OnStudentRemoved(int studentId)
        {
            // Only the first row with this id is removed. If it was the selection, the selection
            // clears and listeners get null before the tree refreshes.
            foreach (var node in Nodes)
            {
                var found = node.Students.FirstOrDefault(s => s.StudentId == studentId);
                if (found != null)
                {
                    node.Students.Remove(found);
                    if (SelectedStudent?.StudentId == studentId)
                    {
                        SelectedStudent = null;
                        SelectedStudentChanged?.Invoke(null);
                    }
                    ApplySearch();
                    break;
                }
            }
        }

        /// <summary>
        /// No server call is made when the student is not found, is already in the target class, or
        /// the target class is not loaded. The same row object is moved between classes only after
        /// success, so a selected row stays selected.
        /// </summary>
        public async Task MoveStudentAsync(int studentId, int targetClassId)
        {
            ClassNode fromNode = null;
            StudentRow row = null;
            foreach (var node in Nodes)
            {
                row = node.Students.FirstOrDefault(s => s.StudentId == studentId);
                if (row != null) { fromNode = node; break; }
            }
            if (row == null || fromNode == null) return;
            if (fromNode.ClassId == targetClassId) return;

            var targetNode = Nodes.FirstOrDefault(n => n.ClassId == targetClassId);
            if (targetNode == null) return;

            var result = await _classApi.MoveStudentAsync(studentId, targetClassId);
            if (!result.IsSuccess)
            {
                StatusMessage = result.Message ?? "학생 이동에 실패했습니다.";
                MessageBox.Show(StatusMessage, "오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            fromNode.Students.Remove(row);
            row.ClassId = targetClassId;
            targetNode.Students.Add(row);
            ApplySearch();
        }

        /// <summary>
        /// Each id is sent in its own server call, one after another, and the loop goes on after
        /// failures. Ids not in the tree are skipped, and rows already in the target are only
        /// unchecked. Failures are gathered as name plus message and shown once after the refresh.
        /// Example: five ids where three move, one is already in the target and one fails give
        /// successCount 3 and one failure line; with no failures nothing is shown.
        /// </summary>
        public async Task MoveMultipleStudentsAsync(IList<int> studentIds, int targetClassId)
        {
            if (studentIds == null || studentIds.Count == 0) return;

            var targetNode = Nodes.FirstOrDefault(n => n.ClassId == targetClassId);
            if (targetNode == null) return;

            var failures = new List<string>();
            int successCount = 0;

            foreach (var studentId in studentIds)
            {
                ClassNode fromNode = null;
                StudentRow row = null;

                foreach (var node in Nodes)
                {
                    row = node.Students.FirstOrDefault(s => s.StudentId == studentId);
                    if (row != null) { fromNode = node; break; }
                }

                if (row == null || fromNode == null) continue;
                if (fromNode.ClassId == targetClassId)
                {
                    row.IsChecked = false;
                    continue;
                }

                var result = await _classApi.MoveStudentAsync(studentId, targetClassId);
                if (!result.IsSuccess)
                {
                    failures.Add($"{row.Name}: {result.Message ?? "이동 실패"}");
                    continue;
                }

                fromNode.Students.Remove(row);
                row.ClassId = targetClassId;
                row.IsChecked = false;
                targetNode.Students.Add(row);
                successCount++;
            }

            ApplySearch();

            if (failures.Count > 0)
            {
                string body = $"{successCount}명 이동 완료, {failures.Count}명 실패:\n\n" + string.Join("\n", failures);
                StatusMessage = $"{failures.Count}명 이동 실패";
                MessageBox.Show(body, "일부 이동 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// 반을 드래그앤드롭으로 재정렬한다.
        /// dropAbove: true = 타겟의 위에 삽입, false = 타겟의 아래에 삽입
        /// 백엔드에는 미배정을 제외한 반 ID 목록을 새 순서대로 보낸다.
        /// </summary>
        public async Task ReorderClassAsync(int draggedClassId, int targetClassId, bool dropAbove)
        {
            if (draggedClassId == targetClassId) return;

            var draggedNode = Nodes.FirstOrDefault(n => n.ClassId == draggedClassId);
            var targetNode = Nodes.FirstOrDefault(n => n.ClassId == targetClassId);
            if (draggedNode == null || targetNode == null) return;

            // 미배정(IsSystem)은 재정렬 대상에서 제외
            if (draggedNode.IsSystem || targetNode.IsSystem) return;

            // 이동 계산은 미배정을 제외한 반 목록에서 수행한다
            var regularNodes = Nodes.Where(n => !n.IsSystem).ToList();

            int fromIndex = regularNodes.IndexOf(draggedNode);
            int toIndex = regularNodes.IndexOf(targetNode);
            if (fromIndex < 0 || toIndex < 0) return;

            regularNodes.RemoveAt(fromIndex);

            // The target's index is read again because it drops by one when the dragged class sat
            // above it. Example: regular [A, B, C], with A dropped below C, becomes [B, C] after
            // removal, where C is at 1, so insertIndex is 2 and the result is [B, C, A].
            int targetIndexAfterRemove = regularNodes.IndexOf(targetNode);
            int insertIndex = dropAbove ? targetIndexAfterRemove : targetIndexAfterRemove + 1;

            regularNodes.Insert(insertIndex, draggedNode);

            var oldIds = Nodes.Where(n => !n.IsSystem).Select(n => n.ClassId).ToList();
            var newIds = regularNodes.Select(n => n.ClassId).ToList();
            // A drop that leaves the order as it was, such as B dropped below A in [A, B, C],
            // sends nothing to the server.
            if (oldIds.SequenceEqual(newIds)) return;

            // The server is asked first, and on failure Nodes keeps its old order.
            var result = await _classApi.ReorderAsync(newIds.ToArray());
            if (!result.IsSuccess)
            {
                StatusMessage = result.Message ?? "반 순서 변경에 실패했습니다.";
                MessageBox.Show(StatusMessage, "오류", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 미배정을 제외한 반 목록 기준의 삽입 위치를 Nodes 인덱스로 보정해 Move(from, to) 호출
            int nodeFromIndex = Nodes.IndexOf(draggedNode);
            // movedList still has the pre-move order because Nodes has not changed yet. Example:
            // with Nodes [S, A, B, C] and S the system node, dropping C above A gives insertIndex
            // 0; movedList[0] is A at Nodes index 1, so Move(3, 1) yields [S, C, A, B].
            var movedList = Nodes.Where(n => !n.IsSystem).ToList();
            var insertTargetNode = movedList[insertIndex];
            int nodeToIndex = Nodes.IndexOf(insertTargetNode);

            Nodes.Move(nodeFromIndex, nodeToIndex);

            ApplySearch();
        }
    }
}
