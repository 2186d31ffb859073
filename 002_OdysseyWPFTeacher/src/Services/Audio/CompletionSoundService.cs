using System.IO;
using System.Media;
using System.Windows;

namespace Odyssey.WPF.Teacher.Services.Audio
{
    /// <summary>
    /// 테스트 완료 알림음 재생.
    /// - 위치: Resources/Sounds/complete.wav (Build Action = Resource)
    /// - 실패해도 UI를 막지 않는다. 소리는 보조 피드백이다.
    /// </summary>
    public class CompletionSoundService : ICompletionSoundService
    {
        private static readonly Uri SoundUri = new(
            "pack://application:,,,/Resources/Sounds/complete.wav", UriKind.Absolute);

        private readonly SoundPlayer? _player;
        private readonly bool _loadFailed;

        /// <summary>
        /// Loading happens once in the constructor; any failure turns PlayComplete into a no-op for
        /// the service's lifetime.
        /// </summary>
        public CompletionSoundService()
        {
            try
            {
                var resource = Application.GetResourceStream(SoundUri);
                if (resource == null)
                {
                    _loadFailed = true;
                    return;
                }

                _player = new SoundPlayer(resource.Stream);
                // The load is asynchronous so construction does not block the UI thread on reading
                // the WAV.
                _player.LoadAsync();
            }
            catch (Exception)
            {
                // 소리 파일 로드 실패. 앱은 계속 진행.
                _loadFailed = true;
            }
        }

        /// <summary>시험 완료 알림음을 재생한다. 실패해도 예외를 던지지 않는다.</summary>
        public void PlayComplete()
        {
            if (_loadFailed || _player == null)
            {
                return;
            }

            try
            {
                // Play is asynchronous and returns right away, so a new call cuts off a sound
                // still playing.
                _player.Play();
            }
            catch (Exception)
            {
                // 소리 출력 실패는 결과 확인을 막지 않는다.
            }
        }
    }
}
