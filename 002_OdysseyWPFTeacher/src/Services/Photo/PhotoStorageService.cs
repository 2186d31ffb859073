namespace Odyssey.WPF.Teacher.Services.Photo;

/// <summary>
/// 로컬 사진 저장소 서비스 구현체
///
/// %APPDATA%\Odyssey\Photos\Profile\ 하위 식별번호 기반 .jpg 파일 관리
/// 파일 존재 여부 자체가 찍힘 여부를 의미함
/// </summary>
public class PhotoStorageService : IPhotoStorageService
{
    private readonly string _photoFolderPath;

    public PhotoStorageService()
    {
        var appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The path is built once here; the folder itself is created only when it is first asked
        // for.
        _photoFolderPath = Path.Combine(appDataDir, "Odyssey", "Photos", "Profile");
    }

    /// <summary>
    /// 사진 폴더 경로 반환 (필요 시 폴더 자동 생성)
    /// </summary>
    public string GetPhotoFolderPath()
    {
        // CreateDirectory does nothing if the folder already exists, so calling it on every
        // request is harmless and covers a folder deleted while the app runs.
        Directory.CreateDirectory(_photoFolderPath);
        return _photoFolderPath;
    }

    /// <summary>
    /// 사진 전체 경로 반환
    /// </summary>
    public string GetPhotoFilePath(int studentId)
    {
        // Zero or negative ids would give file names like "0.jpg", which could clash, so they are
        // refused before any path is built.
        if (studentId <= 0)
            throw new ArgumentException("Student ID must be positive.", nameof(studentId));

        return Path.Combine(GetPhotoFolderPath(), $"{studentId}.jpg");
    }
}
