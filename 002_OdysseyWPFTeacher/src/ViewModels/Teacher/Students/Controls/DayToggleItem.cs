/*
 * One selectable day button for a view, with a fixed day number and label and an IsSelected flag
 * that raises change notification when toggled.
 */
using Odyssey.WPF.Common.ViewModels.Base;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Controls
{
    public class DayToggleItem : BaseViewModel
    {
        public int Day { get; }
        public string Label { get; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public DayToggleItem(int day, string label, bool isSelected)
        {
            Day = day;
            Label = label;
            _isSelected = isSelected;
        }
    }
}
