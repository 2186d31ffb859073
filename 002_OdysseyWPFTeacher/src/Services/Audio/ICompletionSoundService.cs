namespace Odyssey.WPF.Teacher.Services.Audio;

/// <summary>
/// Plays the completion notification sound.
/// </summary>
public interface ICompletionSoundService
{
    /// <summary>
    /// Meant to be called when a diagnosis finishes.
    /// </summary>
    void PlayComplete();
}
