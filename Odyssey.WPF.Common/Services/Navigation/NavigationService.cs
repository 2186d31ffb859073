using System.Windows.Controls;

namespace Odyssey.WPF.Common.Services.Navigation;

/// <summary>메인 창의 ContentControl(MainContent) 에 화면을 바꿔 단다.</summary>
public class NavigationService
{
    private ContentControl? _host;

    public void Initialize(ContentControl host) => _host = host;

    public void Navigate(object view)
    {
        if (_host is null)
            throw new InvalidOperationException("NavigationService.Initialize 가 먼저 호출되어야 합니다.");
        _host.Content = view;
    }
}
