namespace Odyssey.WPF.Teacher.Services.Domain
{
    /// <summary>
    /// 출결일정표.hwpx 의 5분류(어학교습용 / 내신전용 / 어학교습+내신보강용 /
    /// CSAT·모의고사전용 / CSAT 전용 + 작문) 로 결정된 모듈 활성화 기본값.
    ///
    /// 설계상 학생과 함께 앉아 있는 선생님이 빠르게 선택할 수 있도록 자동 결정한다.
    /// 기본값을 정해 두고 선생님이 필요에 따라 수정한다.
    ///
    /// 지원 모듈 9종: WORD / GRAMMAR / SYNTAX / READING / READING2 / LISTENING / SPEAKING / WRITING / PHONICS
    ///   - PHONICS는 레벨 0에서만 활성화한다.
    ///   - 대분류에 WRITING 이 포함되면 활성화한다.
    /// </summary>
    public static class DefaultModuleActivationService
    {
        /// <summary>
        /// All nine keys are always present with 0 or 1, so callers can index any module without a
        /// lookup check.
        /// </summary>
        public static Dictionary<string, int> GetDefaultActivation(int readingLevel)
        {
            var activations = new Dictionary<string, int>
            {
                ["WORD"] = 0, ["GRAMMAR"] = 0, ["SYNTAX"] = 0,
                ["READING"] = 0, ["READING2"] = 0,
                ["LISTENING"] = 0, ["SPEAKING"] = 0, ["WRITING"] = 0,
                ["PHONICS"] = 0
            };

            // Levels 5 and up and any negative level fall into the default branch.
            switch (readingLevel)
            {
                case 0:
                    // PHONICS is set only at level 0.
                    activations["WORD"] = 1; activations["SPEAKING"] = 1;
                    activations["PHONICS"] = 1;
                    break;
                case 1:
                    activations["WORD"] = 1; activations["GRAMMAR"] = 1;
                    activations["READING"] = 1; activations["SPEAKING"] = 1;
                    break;
                case 2:
                case 3:
                case 4:
                    // WRITING is on only for levels 2-4; level 5 and up switch to READING2
                    // instead.
                    activations["WORD"] = 1; activations["GRAMMAR"] = 1;
                    activations["SYNTAX"] = 1; activations["READING"] = 1;
                    activations["WRITING"] = 1; activations["SPEAKING"] = 1;
                    break;
                default:
                    activations["WORD"] = 1; activations["GRAMMAR"] = 1;
                    activations["SYNTAX"] = 1; activations["READING"] = 1;
                    activations["READING2"] = 1; activations["SPEAKING"] = 1;
                    break;
            }

            return activations;
        }
    }
}
