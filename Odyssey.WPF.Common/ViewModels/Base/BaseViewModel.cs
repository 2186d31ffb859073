using CommunityToolkit.Mvvm.ComponentModel;

namespace Odyssey.WPF.Common.ViewModels.Base;

/// <summary>
/// 모든 ViewModel 의 기반. INotifyPropertyChanged, OnPropertyChanged, SetProperty 를 제공한다.
/// </summary>
public abstract class BaseViewModel : ObservableObject
{
}
