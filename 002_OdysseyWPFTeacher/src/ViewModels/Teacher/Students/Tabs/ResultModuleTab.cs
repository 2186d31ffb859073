namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students.Tabs;

/// <summary>모듈별 결과 탭 종류.</summary>
public enum ResultModuleTab
{
    /// <summary>단어</summary>
    Word,

    /// <summary>문법</summary>
    Grammar,

    /// <summary>구문</summary>
    Syntax,

    /// <summary>독해</summary>
    Reading,

    /// <summary>듣기</summary>
    Listening,

    /// <summary>말하기</summary>
    Speaking,

    /// <summary>파닉스</summary>
    Phonics,
}
