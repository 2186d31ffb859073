namespace Odyssey.WPF.Common.Services.App;

/// <summary>로그인한 학원의 코드. 로그인 때 SetCode, 로그아웃 때 Clear.</summary>
public class AcademyContext
{
    private string? _code;

    /// <exception cref="InvalidOperationException">로그인 전이거나 로그아웃 뒤.</exception>
    public string Code => _code ?? throw new InvalidOperationException("학원 코드가 설정되지 않았습니다 (로그인 전).");

    public void SetCode(string code) => _code = code;

    public void Clear() => _code = null;
}
