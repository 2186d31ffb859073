/*
 * Code-behind for a completion popup shown as an overlay: each time a non-null DataContext is
 * assigned, it plays the FadeInStoryboard resource. A click on the overlay walks up the visual
 * tree to the nearest element whose DataContext is a DiagnosisPageViewModel and asks that model's
 * PopupQueue to dismiss the current popup. The control holds no state of its own and reaches the
 * page view model only through this tree search.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Odyssey.WPF.Teacher.ViewModels.Teacher.Diagnosis;

namespace Odyssey.WPF.Teacher.Views.Teacher.Diagnosis.Controls
{
    /// <summary>
    /// 完了ポップアップコントロール
    /// オーバーレイ全体をクリックで閉じる
    /// </summary>
    public partial class CompletionPopupControl : UserControl
    {
        public CompletionPopupControl()
        {
            InitializeComponent();
            // Subscribing here lets the fade-in replay each time a new popup item becomes the
            // DataContext, not just on the first load.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // DataContext が設定されたらフェードインアニメーションを開始
            if (e.NewValue is null) return;
            // If the resource is missing or is not a Storyboard, the `as` cast gives null and the
            // popup appears without animation.
            var storyboard = Resources["FadeInStoryboard"] as System.Windows.Media.Animation.Storyboard;
            storyboard?.Begin(this);
        }

        /// <summary>
        /// オーバーレイクリックで閉じる
        /// </summary>
        private void OnRootClicked(object sender, MouseButtonEventArgs e)
        {
            var pageVm = FindAncestorPageViewModel();
            pageVm?.PopupQueue?.DismissCurrent();
        }

        /// <summary>
        /// 親の DiagnosisPageViewModel を探す
        /// </summary>
        private DiagnosisPageViewModel? FindAncestorPageViewModel()
        {
            DependencyObject? current = this;
            // The walk starts at this control itself, so a DiagnosisPageViewModel set directly on
            // it would also match.
            while (current is not null)
            {
                if (current is FrameworkElement fe && fe.DataContext is DiagnosisPageViewModel vm)
                    return vm;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
