/*
 * Handles drag and drop in a tree of classes and their students. Dragging students (the pressed
 * row, or every checked row) onto a class moves them, and dragging a non-system class header onto
 * another class reorders it above or below that class. Mouse-down records a candidate and a start
 * point, mouse-move starts a blocking DoDragDrop once the pointer passes the system drag distance,
 * and mouse-up discards the candidate. Drop-target handlers set IsDropHover and DropInsertPosition
 * on ClassNode items as visual feedback. The drop handler clears those flags, then calls
 * MoveMultipleStudentsAsync or ReorderClassAsync on the ClassStudentTreeViewModel in DataContext.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls;

namespace Odyssey.WPF.Teacher.Views.Teacher.Students.Controls
{
    public partial class ClassStudentTreeView : UserControl
    {
        /// <summary>
        /// Key for student drags, whose payload is an int[] of student IDs; drop handlers test for
        /// this key to tell a student drag from a class drag.
        /// </summary>
        private const string DragDataFormat = "Odyssey.StudentIds";
        /// <summary>
        /// Key for class drags, whose payload is one boxed int class ID.
        /// </summary>
        private const string ClassDragDataFormat = "Odyssey.ClassId";

        /// <summary>
        /// Row pressed on; it is cleared on mouse-up, when the button is found released during a
        /// move, and after a drag ends, so null means no student drag is pending.
        /// </summary>
        private StudentRow? _dragCandidate;
        private Point _dragStartPoint;
        /// <summary>
        /// True while DoDragDrop runs, so mouse-move events raised inside the drag loop cannot
        /// start a nested drag.
        /// </summary>
        private bool _isDragging;

        /// <summary>
        /// A separate set of fields for class-header drags, so student and class drags never share
        /// state.
        /// </summary>
        private ClassNode? _dragCandidateClass;
        private Point _classDragStartPoint;
        private bool _isClassDragging;

        public ClassStudentTreeView()
        {
            InitializeComponent();
        }

        // ── 学生ドラッグ ────────────────────────────

        private void Student_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Returning here lets checkbox clicks toggle selection without arming a drag.
            if (IsClickInsideCheckBox(e.OriginalSource as DependencyObject))
                return;

            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not StudentRow row) return;

            _dragCandidate = row;
            // Both this point and the one read in mouse-move are relative to this control, so
            // their difference is a true pointer distance.
            _dragStartPoint = e.GetPosition(this);
        }

        private void Student_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragCandidate is null) return;
            if (_isDragging) return;

            // If the button was released without the up handler clearing the candidate, the stale
            // candidate is discarded here instead of starting a drag.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _dragCandidate = null;
                return;
            }

            var current = e.GetPosition(this);
            var dx = Math.Abs(current.X - _dragStartPoint.X);
            var dy = Math.Abs(current.Y - _dragStartPoint.Y);

            // A drag starts only when either axis reaches its system minimum; if both minimums
            // were 4 and the pointer moved 3 right and 2 down, this stays a click.
            if (dx < SystemParameters.MinimumHorizontalDragDistance &&
                dy < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            // When any student in any class is checked, the drag carries all checked IDs, even if
            // the pressed row itself is unchecked; otherwise it carries only the pressed row.
            var dragIds = CollectDragIds(_dragCandidate);
            if (dragIds.Length == 0)
            {
                _dragCandidate = null;
                return;
            }

            _isDragging = true;
            try
            {
                var dataObject = new DataObject(DragDataFormat, dragIds);
                // DoDragDrop blocks until the drop completes or is cancelled, so the finally block
                // runs only after the whole drag.
                DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Move);
            }
            finally
            {
                _isDragging = false;
                _dragCandidate = null;
                // Hover flags are also cleared here because a cancelled drag, or one released
                // outside a class, never reaches the Drop handler.
                ClearAllDropHover();
            }
        }

        private void Student_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _dragCandidate = null;
        }

        // ── クラスドロップ ──────────────────────────

        private void ClassDropTarget_DragEnter(object sender, DragEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not ClassNode node) return;

            // Only student drags light the hover state; class drags show feedback through
            // DropInsertPosition instead.
            if (e.Data.GetDataPresent(DragDataFormat))
            {
                node.IsDropHover = true;
            }
            e.Handled = true;
        }

        private void ClassDropTarget_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ClassNode node)
            {
                node.IsDropHover = false;
                // Leaving a node resets both kinds of feedback, so no indicator is left behind on
                // it.
                node.DropInsertPosition = DropInsertPosition.None;
            }
            e.Handled = true;
        }

        private void ClassDropTarget_DragOver(object sender, DragEventArgs e)
        {
            // Student drops are accepted on any class node, including system ones; the system
            // check below applies only to class reordering.
            if (e.Data.GetDataPresent(DragDataFormat))
            {
                e.Effects = DragDropEffects.Move;
                e.Handled = true;
            }
            else if (e.Data.GetDataPresent(ClassDragDataFormat))
            {
                if (sender is not FrameworkElement fe || fe.DataContext is not ClassNode node)
                {
                    e.Effects = DragDropEffects.None;
                    e.Handled = true;
                    return;
                }

                // システムクラスへのドロップは不許可
                if (node.IsSystem)
                {
                    e.Effects = DragDropEffects.None;
                    ClearAllDropInsertPosition();
                    e.Handled = true;
                    return;
                }

                // 自分自身へのドロップは不許可
                var draggedClassId = (int)e.Data.GetData(ClassDragDataFormat)!;
                if (draggedClassId == node.ClassId)
                {
                    e.Effects = DragDropEffects.None;
                    ClearAllDropInsertPosition();
                    e.Handled = true;
                    return;
                }

                // 挿入位置を計算（上半分 → Above、下半分 → Below）
                var position = e.GetPosition(fe);
                var halfHeight = fe.ActualHeight / 2;
                // On a header 40 units tall, halfHeight is 20, so a pointer at Y 15 gives Above
                // and one at Y 20 or more gives Below, because the comparison is strict.
                var insertPosition = position.Y < halfHeight
                    ? DropInsertPosition.Above
                    : DropInsertPosition.Below;

                // 他のノードのインジケーターをクリア
                ClearAllDropInsertPositionExcept(node);
                // Together with the clear above, this leaves at most one node showing an insertion
                // line.
                node.DropInsertPosition = insertPosition;

                e.Effects = DragDropEffects.Move;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        private async void ClassDropTarget_Drop(object sender, DragEventArgs e)
        {
            // Handled is set first, so the drop stops here whichever branch returns.
            e.Handled = true;

            if (sender is not FrameworkElement fe || fe.DataContext is not ClassNode node)
            {
                ClearAllDropHover();
                ClearAllDropInsertPosition();
                return;
            }

            // Without the tree view model nothing can be moved, so only the visual feedback is
            // reset.
            if (DataContext is not ClassStudentTreeViewModel vm)
            {
                ClearAllDropHover();
                ClearAllDropInsertPosition();
                return;
            }

            if (e.Data.GetDataPresent(DragDataFormat))
            {
                ClearAllDropHover();
                ClearAllDropInsertPosition();

                // The `as` cast yields null for any other payload type, which ends the drop
                // without a move.
                var draggedIds = e.Data.GetData(DragDataFormat) as int[];
                if (draggedIds is null || draggedIds.Length == 0) return;

                await vm.MoveMultipleStudentsAsync(draggedIds, node.ClassId);
            }
            else if (e.Data.GetDataPresent(ClassDragDataFormat))
            {
                var draggedClassId = (int)e.Data.GetData(ClassDragDataFormat)!;
                // The insert side must be read before ClearAllDropInsertPosition resets it to
                // None; swapping these steps would always pass false.
                var insertAbove = node.DropInsertPosition == DropInsertPosition.Above;

                ClearAllDropHover();
                ClearAllDropInsertPosition();

                // A position of None also gives insertAbove false, so it is treated the same as
                // Below.
                await vm.ReorderClassAsync(draggedClassId, node.ClassId, insertAbove);
            }
            else
            {
                ClearAllDropHover();
                ClearAllDropInsertPosition();
            }
        }

        // ── クラスアイテムのドラッグ ────────────────

        private void ClassHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ボタンクリック時はスキップ（編集ボタン等と競合しないように）
            if (IsClickInsideActionButton(e.OriginalSource as DependencyObject))
                return;

            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not ClassNode node) return;

            // システムクラスはドラッグ不可
            if (node.IsSystem) return;

            // System classes never reach this point, so they never become class-drag candidates.
            _dragCandidateClass = node;
            _classDragStartPoint = e.GetPosition(this);
        }

        private void ClassHeader_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragCandidateClass is null) return;
            if (_isClassDragging) return;

            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _dragCandidateClass = null;
                return;
            }

            var current = e.GetPosition(this);
            var dx = Math.Abs(current.X - _classDragStartPoint.X);
            var dy = Math.Abs(current.Y - _classDragStartPoint.Y);

            if (dx < SystemParameters.MinimumHorizontalDragDistance &&
                dy < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            _isClassDragging = true;
            try
            {
                // The class ID is boxed into the data object; the drop handlers unbox it with an
                // int cast.
                var dataObject = new DataObject(ClassDragDataFormat, _dragCandidateClass.ClassId);
                DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Move);
            }
            finally
            {
                _isClassDragging = false;
                _dragCandidateClass = null;
                // Class drags never set hover flags, so only the insertion indicators need
                // resetting.
                ClearAllDropInsertPosition();
            }
        }

        private void ClassHeader_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _dragCandidateClass = null;
        }

        /// <summary>
        /// Checked IDs are gathered in node order, then student order. If no view model is present
        /// or nothing is checked, only the pressed row's ID is used; for example, with rows 3 and 7
        /// checked, pressing row 5 yields {3, 7}.
        /// </summary>
        private int[] CollectDragIds(StudentRow dragged)
        {
            if (DataContext is not ClassStudentTreeViewModel vm)
                return new[] { dragged.StudentId };

            var checkedIds = new System.Collections.Generic.List<int>();
            foreach (var c in vm.Nodes)
                foreach (var s in c.Students)
                    if (s.IsChecked) checkedIds.Add(s.StudentId);

            return checkedIds.Count > 0 ? checkedIds.ToArray() : new[] { dragged.StudentId };
        }

        private void ClearAllDropHover()
        {
            if (DataContext is not ClassStudentTreeViewModel vm) return;
            foreach (var node in vm.Nodes)
                node.IsDropHover = false;
        }

        /// <summary>
        /// Walks from the clicked element up through its visual parents and returns true if it or
        /// any ancestor is a CheckBox.
        /// </summary>
        private static bool IsClickInsideCheckBox(DependencyObject? source)
        {
            while (source is not null)
            {
                if (source is System.Windows.Controls.CheckBox)
                    return true;
                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the first Button found walking up from the clicked element has
        /// another Button among its own ancestors; that first Button alone decides the result.
        /// </summary>
        private static bool IsClickInsideActionButton(DependencyObject? source)
        {
            while (source is not null)
            {
                if (source is Button)
                {
                    var parent = System.Windows.Media.VisualTreeHelper.GetParent(source);
                    while (parent is not null)
                    {
                        if (parent is Button)
                            return true;
                        parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                    }
                    return false;
                }
                source = System.Windows.Media.VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        private void ClearAllDropInsertPosition()
        {
            // Called on drop, on cancel and for rejected targets, so no node keeps an Above or
            // Below indicator afterwards.
            if (DataContext is not ClassStudentTreeViewModel vm) return;
            foreach (var node in vm.Nodes)
                node.DropInsertPosition = DropInsertPosition.None;
        }

        private void ClearAllDropInsertPositionExcept(ClassNode keep)
        {
            // Reference comparison leaves the node under the pointer untouched while every other
            // node is reset.
            if (DataContext is not ClassStudentTreeViewModel vm) return;
            foreach (var node in vm.Nodes)
                if (node != keep) node.DropInsertPosition = DropInsertPosition.None;
        }
    }
}
