/*
 * Resolves the folder for student photos and each student's photo file path.
 */
namespace Odyssey.WPF.Teacher.Services.Photo;

public interface IPhotoStorageService
{
    string GetPhotoFolderPath();

    string GetPhotoFilePath(int studentId);
}
