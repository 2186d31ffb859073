/*
 * Student shapes: a base record, and a summary that extends it with Word, Grammar and Syntax
 * progress plus five word-mastery integers. It also has create, restore and update requests, and a
 * full per-module location row.
 */
namespace Odyssey.WebAPI.Models.Domain;

public class StudentDto
{
    public int StudentId { get; set; }
    public string AcademyCode { get; set; } = "";
    public string StudentCode { get; set; } = "";
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public bool OrientationCompleted { get; set; }
    public int ClassId { get; set; }
}

/// <summary>StudentDto + Word/Grammar/Syntax 진도 + WordMastery0~4.</summary>
public class StudentSummaryDto : StudentDto
{
    /// <summary>
    /// The Word, Grammar and Syntax progress fields are nullable, so a summary may carry no
    /// progress for a module.
    /// </summary>
    public ModuleLocDto? Word { get; set; }
    public ModuleLocDto? Grammar { get; set; }
    public ModuleLocDto? Syntax { get; set; }
    public int WordMastery0 { get; set; }
    public int WordMastery1 { get; set; }
    public int WordMastery2 { get; set; }
    public int WordMastery3 { get; set; }
    public int WordMastery4 { get; set; }
}

public class ModuleLocDto
{
    public int CurrentLevel { get; set; }
    public int CurrentUnitId { get; set; }
    public int CurrentWordNo { get; set; }
    public string? StudyPhase { get; set; }
}

/// <summary>모듈 딕셔너리의 키는 대문자 모듈명 (WORD, GRAMMAR, ...).</summary>
public class StudentCreateDto
{
    public string AcademyCode { get; set; } = "";
    public string StudentCode { get; set; } = "";
    public string Name { get; set; } = "";
    public int Level { get; set; }
    /// <summary>
    /// All four module dictionaries use upper-case module names as keys, and each maps a module to
    /// one integer, for example ModuleLevels["WORD"] = 3 and ModulePaces["WORD"] = 2.
    /// </summary>
    public Dictionary<string, int> ModuleLevels { get; set; } = new();
    public Dictionary<string, int> ModuleActivations { get; set; } = new();
    public Dictionary<string, int> ModuleHomeworks { get; set; } = new();
    public Dictionary<string, int> ModulePaces { get; set; } = new();
}

public class StudentRestoreDto
{
    public string Name { get; set; } = "";
    public string StudentCode { get; set; } = "";
    /// <summary>
    /// Restore carries the same four module dictionaries as create, but it has no AcademyCode or
    /// Level.
    /// </summary>
    public Dictionary<string, int> ModuleLevels { get; set; } = new();
    public Dictionary<string, int> ModuleActivations { get; set; } = new();
    public Dictionary<string, int> ModuleHomeworks { get; set; } = new();
    public Dictionary<string, int> ModulePaces { get; set; } = new();
}

public class StudentUpdateDto
{
    public string Name { get; set; } = "";
    public string StudentCode { get; set; } = "";
    public int Level { get; set; }
}

public class UserLocUpdateDto
{
    /// <summary>
    /// Carries only the level and the study, homework and pace integers. Unit, word position, phase
    /// and daily count are absent from this request.
    /// </summary>
    public int CurrentLevel { get; set; }
    public int IsStudy { get; set; }
    public int IsHomework { get; set; }
    public int Pace { get; set; }
}

public class StudentClassUpdateDto
{
    public int ClassId { get; set; }
}

public class UserLocDto
{
    /// <summary>
    /// LocId is a long, unlike the int ids used for students and classes in these models.
    /// </summary>
    public long LocId { get; set; }
    public string ModuleName { get; set; } = "";
    public int CurrentLevel { get; set; }
    public int CurrentUnitId { get; set; }
    public int CurrentWordNo { get; set; }
    public int DailyWordCount { get; set; }
    public string? StudyPhase { get; set; }
    public int IsStudy { get; set; }
    public int IsHomework { get; set; }
    public int Pace { get; set; }
    public string? PrepStartDate { get; set; }
    public string? UpdatedAt { get; set; }
}
