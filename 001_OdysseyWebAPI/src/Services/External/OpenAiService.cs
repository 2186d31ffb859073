/*
 * Grades student answers by building a system prompt and a user message for each exercise kind,
 * sending both through the injected CentralAiClient's GradeAsync, and parsing the text reply into
 * scores. Sentence translation grading (GradeAsync) sends every non-blank chunk in one call and
 * expects a JSON integer array, one entry per chunk sent, which is mapped back to the original
 * chunk positions. The other public graders send one answer and expect a single integer. Each
 * public grader returns a successful zero on blank input without calling the server, forces
 * replies onto its allowed scores, and returns timeouts and other exceptions as Success=false
 * responses instead of throwing.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Odyssey.WebAPI.Models.Diagnosis;
using Odyssey.WebAPI.Models.Scoring;

namespace Odyssey.WebAPI.Services.External;

/// <summary>
/// 중앙 AI 서버(CentralAiClient)를 통한 채점 서비스.
/// - 단일 호출: 문장 전체(chunks[]) → 한방 채점
/// - 호출 실패/응답 길이 불일치 → Success=false, 빈 점수 목록
/// </summary>
public class OpenAiService
{
    private readonly HttpClient _http;
    private readonly IConfiguration _config;
    private readonly ILogger<OpenAiService> _logger;
    /// <summary>
    /// Every grading path sends its prompts through this client's GradeAsync(systemPrompt,
    /// userContent) and treats the returned string as the model's raw reply.
    /// </summary>
    private readonly CentralAiClient _central;

    public OpenAiService(
        HttpClient http,
        IConfiguration config,
        ILogger<OpenAiService> logger,
        CentralAiClient central)
    {
        _http = http;
        _config = config;
        _logger = logger;
        _central = central;
    }

    // =========================================================
    // Main entry — 단일 호출 (문장 전체 채점)
    // =========================================================
    public async Task<GradeKoreanResponse> GradeAsync(GradeKoreanRequest request)
    {
        // Scores are indexed by chunk position, so the returned list always has one entry per
        // request chunk, in request order. A null Chunks list fails here, before the try block, so
        // that exception reaches the caller instead of becoming a Success=false response.
        var total = request.Chunks.Count;
        var scores = new int[total]; // 기본 0점

        // kor가 공백이거나 null인 청크는 GPT 호출 없이 0점 확정 후 대상에서 제외
        var gptTargets = new List<(int Index, string Eng, string Kor)>();
        // Splits chunks into blanks, which stay at 0, and targets that keep their original index.
        // Example: chunks ("I","나는"), ("ran"," "), ("fast","빠르게") give targets at indexes 0 and 2,
        // and scores[1] stays 0.
        for (int i = 0; i < total; i++)
        {
            var chunk = request.Chunks[i];
            // IsNullOrWhiteSpace treats null, "" and whitespace-only answers alike. Eng is not
            // checked; a null Eng is later sent as an empty quoted string by EscapeForPrompt.
            if (string.IsNullOrWhiteSpace(chunk.Kor))
            {
                scores[i] = 0; // 이미 0, 명시적으로 표현
            }
            else
            {
                // The original index i is kept with each target so the compact reply array, which
                // only covers targets, can be written back to the right positions.
                gptTargets.Add((i, chunk.Eng, chunk.Kor));
            }
        }

        // 모든 청크가 빈 답인 경우 → GPT 호출 없이 즉시 반환
        if (gptTargets.Count == 0)
        {
            // Also covers an empty Chunks list: total is 0, so the response is Success=true with
            // an empty Scores list and no server call.
            return new GradeKoreanResponse { Success = true, Scores = scores.ToList(), Error = "" };
        }

        try
        {
            // Any reply that is not a JSON int array comes back as an empty array, which then
            // fails the length check below because there is at least one target here.
            var gptRaw = await CallOpenAiAsync(gptTargets);

            // A reply with the wrong number of entries fails the whole request, and no partial
            // scores are returned. Example: 3 targets and a reply of [100,0] give Success=false
            // with "Response length mismatch: expected 3, got 2".
            if (gptRaw.Length != gptTargets.Count)
            {
                _logger.LogWarning(
                    "OpenAI response length mismatch. expected={Expected} got={Got} senno={Senno}",
                    gptTargets.Count, gptRaw.Length, request.Senno);
                return new GradeKoreanResponse
                {
                    Success = false,
                    Scores = new List<int>(),
                    Error = $"Response length mismatch: expected {gptTargets.Count}, got {gptRaw.Length}"
                };
            }

            // GPT 응답을 원래 인덱스 위치에 채움 (0점 청크 자리는 이미 0 유지)
            for (int i = 0; i < gptTargets.Count; i++)
            {
                // Position i in gptTargets and gptRaw refers to the same chunk, because
                // BuildUserContent numbers the targets in this same order.
                var (chunkIdx, _, _) = gptTargets[i];
                int s = gptRaw[i];
                // Any value other than 100 or 50 becomes 0. Example: targets at indexes 0 and 2
                // with a reply of [100,70] give scores [100,0,0].
                scores[chunkIdx] = (s == 100 || s == 50) ? s : 0;
            }

            return new GradeKoreanResponse
            {
                Success = true,
                Scores = scores.ToList(),
                Error = ""
            };
        }
        catch (TaskCanceledException ex)
        {
            // This clause comes before the general Exception clause, so any TaskCanceledException
            // from the call, such as a timed-out HTTP request, is reported as "TIMEOUT". Scores is
            // empty rather than a list of zeros.
            _logger.LogWarning(ex, "OpenAI timeout. senno={Senno}", request.Senno);
            return new GradeKoreanResponse
            {
                Success = false,
                Scores = new List<int>(),
                Error = "TIMEOUT"
            };
        }
        catch (Exception ex)
        {
            // Any other failure, including exceptions from the client or from prompt building, is
            // returned with its message in Error and an empty Scores list.
            _logger.LogError(ex, "OpenAI error. senno={Senno}", request.Senno);
            return new GradeKoreanResponse
            {
                Success = false,
                Scores = new List<int>(),
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Grades one English sentence against the Korean meaning and references. A null request, a
    /// blank StudentAnswer or a blank EngText returns Success=true with Score 0 and makes no call.
    /// KorText and EngText2 are not required.
    /// </summary>
    public async Task<GradeWritingResponse> GradeWritingAsync(GradeWritingRequest request)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.StudentAnswer) || string.IsNullOrWhiteSpace(request.EngText))
        {
            return new GradeWritingResponse { Success = true, Score = 0, Error = "" };
        }

        try
        {
            var score = await CallOpenAiWritingAsync(request);

            // Writing allows partial credit: 100 and 50 pass through, and anything else, including
            // the 0 that an unparseable reply produces, becomes 0.
            if (score != 100 && score != 50)
            {
                score = 0;
            }

            return new GradeWritingResponse { Success = true, Score = score, Error = "" };
        }
        catch (TaskCanceledException ex)
        {
            // request is known to be non-null here because the guard above returned for null.
            _logger.LogWarning(ex, "OpenAI timeout. sentenceId={SentenceId}", request.SentenceId);
            return new GradeWritingResponse { Success = false, Score = 0, Error = "TIMEOUT" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OpenAI error. sentenceId={SentenceId}", request.SentenceId);
            return new GradeWritingResponse { Success = false, Score = 0, Error = ex.Message };
        }
    }

    /// <summary>
    /// Same shape as the other single-answer callers: build both prompts, make one client call,
    /// then parse the reply as a single integer.
    /// </summary>
    private async Task<int> CallOpenAiWritingAsync(GradeWritingRequest request)
    {
        var systemPrompt = BuildWritingSystemPrompt();
        var userContent = BuildWritingUserContent(request);

        var raw = await _central.GradeAsync(systemPrompt, userContent);

        return ParseSingleScoreFromText(raw);
    }

    /// <summary>
    /// Turns a model reply into one integer. It first strips Markdown code fences, then accepts a
    /// bare integer, then the first element of a JSON int array, and otherwise returns 0. Examples:
    /// "```json\n100\n```" gives 100, "[50,0]" gives 50, and "Score: 100" gives 0. Because 0 is
    /// also a real grade, an unreadable reply ends up as a successful zero score and not as an
    /// error.
    /// </summary>
    private static int ParseSingleScoreFromText(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0;
        }

        // "```json" must be removed before plain "```"; in the other order a leftover "json" tag
        // would stop both parses below.
        var cleaned = raw.Trim()
            .Replace("```json", "", StringComparison.OrdinalIgnoreCase)
            .Replace("```", "")
            .Trim();

        // int.TryParse accepts surrounding whitespace and a sign, so "-5" parses here and is later
        // forced to 0 by the caller's allowed-score check.
        if (int.TryParse(cleaned, out var singleValue))
        {
            return singleValue;
        }

        try
        {
            // A JSON array is accepted as a fallback, and only its first element is used. The
            // empty catch turns malformed JSON, or an array holding non-integers such as [50.5],
            // into the final 0.
            var arrayFallback = JsonSerializer.Deserialize<int[]>(cleaned);
            if (arrayFallback != null && arrayFallback.Length > 0)
            {
                return arrayFallback[0];
            }
        }
        catch
        {
        }

        return 0;
    }

    /// <summary>
    /// GPT 텍스트 응답에서 ```json 펜스 제거 후 int[] JSON 파싱.
    /// </summary>
    private static int[] ParseScoreArrayFromText(string raw)
    {
        // Same fence stripping as the single-score parser, but only a JSON int array is accepted.
        // A reply of "null", malformed JSON or a non-integer element gives an empty array, which
        // GradeAsync treats as a length mismatch.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<int>();
        }

        var cleaned = raw.Trim()
            .Replace("```json", "", StringComparison.OrdinalIgnoreCase)
            .Replace("```", "")
            .Trim();

        try
        {
            var parsed = JsonSerializer.Deserialize<int[]>(cleaned);
            return parsed ?? Array.Empty<int>();
        }
        catch
        {
            return Array.Empty<int>();
        }
    }

    /// <summary>
    /// Build the user message by embedding (eng, kor) pairs for each target chunk.
    /// Only contains targets that need GPT grading (Kor not empty).
    /// </summary>
    private static string BuildUserContent(List<(int Index, string Eng, string Kor)> targets)
    {
        // Numbers chunks by their position in targets (i + 1), not by their original chunk index.
        // Example: original chunks 0 and 2 appear as "Chunk 1" and "Chunk 2", so reply position i
        // lines up with targets[i].
        var sb = new StringBuilder();
        for (int i = 0; i < targets.Count; i++)
        {
            // Each value is escaped so embedded quotes and line breaks cannot end the quoted
            // eng/kor field early or split one chunk across lines.
            var kor = EscapeForPrompt(targets[i].Kor);
            var eng = EscapeForPrompt(targets[i].Eng);
            sb.AppendLine($"Chunk {i + 1}: eng=\"{eng}\" / kor=\"{kor}\"");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The labels match the input format described in BuildWritingSystemPrompt. A blank KorText is
    /// still sent, as Korean: "". The Reference 2 line is included only when EngText2 has content.
    /// </summary>
    private static string BuildWritingUserContent(GradeWritingRequest request)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Korean: \"{EscapeForPrompt(request.KorText)}\"");
        sb.AppendLine($"Reference 1: \"{EscapeForPrompt(request.EngText)}\"");

        if (!string.IsNullOrWhiteSpace(request.EngText2))
        {
            sb.AppendLine($"Reference 2: \"{EscapeForPrompt(request.EngText2)}\"");
        }

        sb.AppendLine($"Student: \"{EscapeForPrompt(request.StudentAnswer)}\"");
        return sb.ToString();
    }

    private static string BuildWritingSystemPrompt()
    {
        // The closing instruction asks for a bare integer because ParseSingleScoreFromText accepts
        // only a whole-reply integer or an array's first element.
        return """
You are an English writing grader for Korean students.
Grade the Student's English sentence against the given Korean meaning and Reference English answer(s).

## Core principle
Grade whether the student's sentence correctly expresses the Korean meaning.
Reference 1 is the canonical answer; Reference 2 (if provided) is an additional acceptable form
(e.g. contracted vs uncontracted: isn't / is not).

## 100 — meaning preserved with valid grammar:
1. CONTRACTION VARIANTS: isn't = is not, aren't = are not, don't = do not, etc.
2. SYNONYMS: many = lots of = a lot of, big = large, fast = quick, etc.
3. ARTICLE VARIATION: a/the omissions when natural
4. WORD ORDER: minor reordering that preserves meaning
5. VOICE: active/passive switch when meaning is preserved

## 50 — meaning conveyed but minor grammar issue:
   - Wrong article (a vs the)
   - Minor tense slip with same meaning
   - Subject-verb agreement minor error
   - Singular/plural minor mismatch when meaning is clear

## 0 — any of these:
   - Meaning differs from the Korean
   - Wrong subject/object/verb (not a synonym)
   - Severe grammar errors that break meaning
   - Tense fundamentally wrong in a way that changes meaning
   - Sentence fragment / incomplete
   - Random or unrelated text

Input format:
Korean: "..."
Reference 1: "..."
Reference 2: "..."  (optional)
Student: "..."

Reply ONLY with a single integer: 100, 50, or 0.
No backticks, no markdown, no explanation, no array brackets.
""";
    }

    /// <summary>
    /// Short-answer grammar grading allows only 100 or 0. A null request, a blank StudentAnswer or
    /// a blank MainAnswer returns a successful 0 without a call. Direction is not required and is
    /// sent as an empty quoted string when missing.
    /// </summary>
    public async Task<GradeGrammarResponse> GradeGrammarAsync(GradeGrammarRequest request)
    {
        if (request == null
            || string.IsNullOrWhiteSpace(request.StudentAnswer)
            || string.IsNullOrWhiteSpace(request.MainAnswer))
        {
            return new GradeGrammarResponse { Success = true, Score = 0, Error = "" };
        }

        try
        {
            var score = await CallOpenAiGrammarAsync(request);

            // Grammar is strict: only 100 is accepted.
            if (score != 100)
            {
                score = 0;
            }

            return new GradeGrammarResponse { Success = true, Score = score, Error = "" };
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogWarning(ex, "OpenAI timeout. itemId={ItemId}", request.ItemId);
            return new GradeGrammarResponse { Success = false, Score = 0, Error = "TIMEOUT" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OpenAI error. itemId={ItemId}", request.ItemId);
            return new GradeGrammarResponse { Success = false, Score = 0, Error = ex.Message };
        }
    }

    /// <summary>
    /// Uses the grammar prompts, then the same single-integer parsing as the other single-answer
    /// graders.
    /// </summary>
    private async Task<int> CallOpenAiGrammarAsync(GradeGrammarRequest request)
    {
        var systemPrompt = BuildGrammarSystemPrompt();
        var userContent = BuildGrammarUserContent(request);

        var raw = await _central.GradeAsync(systemPrompt, userContent);

        return ParseSingleScoreFromText(raw);
    }

    /// <summary>
    /// Build the user message for grammar grading.
    /// Includes Direction, Example (optional), MainAnswer, ExtraAnswers, and Student.
    /// </summary>
    private static string BuildGrammarUserContent(GradeGrammarRequest request)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"Direction: \"{EscapeForPrompt(request.Direction)}\"");

        if (!string.IsNullOrWhiteSpace(request.Example))
        {
            sb.AppendLine($"Example: \"{EscapeForPrompt(request.Example)}\"");
        }

        sb.AppendLine($"Main Answer: \"{EscapeForPrompt(request.MainAnswer)}\"");

        // A null or empty ExtraAnswers list adds no lines. Otherwise each entry becomes
        // "Acceptable Answer n", numbered from 1 as the prompt's input format shows. A null entry
        // is sent as an empty quoted string.
        if (request.ExtraAnswers != null && request.ExtraAnswers.Count > 0)
        {
            for (int i = 0; i < request.ExtraAnswers.Count; i++)
            {
                sb.AppendLine($"Acceptable Answer {i + 1}: \"{EscapeForPrompt(request.ExtraAnswers[i])}\"");
            }
        }

        sb.AppendLine($"Student: \"{EscapeForPrompt(request.StudentAnswer)}\"");
        return sb.ToString();
    }

    /// <summary>
    /// Grammar short-answer grading — strict 100 / 0 only.
    /// No 50 score, no partial credit.
    /// </summary>
    private static string BuildGrammarSystemPrompt()
    {
        // The field labels listed under "Input format" match the lines BuildGrammarUserContent
        // writes. If either side changes, the other needs to change too.
        return """
You are a Korean middle/high school English grammar grader.
Grade a short-answer grammar question. The student must produce a specific
grammatical form requested by the Direction.

## Core principle
Compare the Student's answer against Main Answer and any Acceptable Answer(s).
The Direction tells you what transformation/form is being tested.
Example (if provided) shows the source sentence the student is transforming.

## 100 — student answer is correct:
1. EXACT MATCH with Main Answer or any Acceptable Answer (after trim/case-normalization)
2. CONTRACTION VARIANTS: isn't = is not, aren't = are not, don't = do not, etc.
   (only when Direction does NOT explicitly require one specific form)
3. CASE / SPACING differences only (e.g. "isn't" vs "Isn't" vs " isn't ")
4. EQUIVALENT GRAMMATICAL FORM that satisfies the Direction

## 0 — any of these:
   - Wrong grammatical form (e.g. Direction asks for negative but student gave affirmative)
   - Wrong tense / wrong subject-verb agreement
   - Spelling error (even one letter)
   - Missing or extra words that change meaning/form
   - Direction explicitly requires a specific form (e.g. "use contracted form")
     and student used the other form
   - Empty / random / unrelated text

Note: Short-answer grammar grading is strict — there is NO 50 (partial credit).
Either the answer is grammatically correct for what the Direction asks, or it is wrong.

Input format:
Direction: "..."
Example: "..."  (optional)
Main Answer: "..."
Acceptable Answer 1: "..."  (optional, may repeat)
Student: "..."

Reply ONLY with a single integer: 100 or 0.
No backticks, no markdown, no explanation, no array brackets.
""";
    }

    /// <summary>
    /// Grades a Korean meaning for an English word in the context of a passage, scoring only 100 or
    /// 0. Word, AnswerMeaning and StudentAnswer must all have content, or the method returns a
    /// successful 0 without a call.
    /// </summary>
    public async Task<GradeWordMeaningResponse> GradeWordMeaningAsync(GradeWordMeaningRequest request)
    {
        if (request == null
            || string.IsNullOrWhiteSpace(request.StudentAnswer)
            || string.IsNullOrWhiteSpace(request.Word)
            || string.IsNullOrWhiteSpace(request.AnswerMeaning))
        {
            return new GradeWordMeaningResponse { Success = true, Score = 0, Error = "" };
        }

        try
        {
            var score = await CallOpenAiWordMeaningAsync(request);

            // Word meaning: strict 100 / 0.
            if (score != 100)
            {
                score = 0;
            }

            return new GradeWordMeaningResponse { Success = true, Score = score, Error = "" };
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogWarning(ex, "OpenAI timeout. wordId={WordId}", request.WordId);
            return new GradeWordMeaningResponse { Success = false, Score = 0, Error = "TIMEOUT" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OpenAI error. wordId={WordId}", request.WordId);
            return new GradeWordMeaningResponse { Success = false, Score = 0, Error = ex.Message };
        }
    }

    private async Task<int> CallOpenAiWordMeaningAsync(GradeWordMeaningRequest request)
    {
        var systemPrompt = BuildWordMeaningSystemPrompt();
        var userContent = BuildWordMeaningUserContent(request);

        var raw = await _central.GradeAsync(systemPrompt, userContent);

        return ParseSingleScoreFromText(raw);
    }

    /// <summary>
    /// Word is sent under the "English" label and AnswerMeaning under "Answer meaning", matching
    /// the input format in BuildWordMeaningSystemPrompt.
    /// </summary>
    private static string BuildWordMeaningUserContent(GradeWordMeaningRequest request)
    {
        var sb = new StringBuilder();

        sb.AppendLine($"English: \"{EscapeForPrompt(request.Word)}\"");
        sb.AppendLine($"Answer meaning: \"{EscapeForPrompt(request.AnswerMeaning)}\"");
        sb.AppendLine($"Student: \"{EscapeForPrompt(request.StudentAnswer)}\"");

        return sb.ToString();
    }

    private static string BuildWordMeaningSystemPrompt()
    {
        // Unlike the level-test word prompt, this one rejects a sense with a different part of
        // speech even when it is a dictionary meaning of the word, because the answer is tied to
        // the passage.
        return """
You are an English-Korean vocabulary grader for Korean students.

## Task
Decide if the Student's Korean answer matches the Answer meaning
of the English word IN THIS CONTEXT.

## Input
- English: the target English word
- Answer meaning: the correct Korean meaning FOR THIS PASSAGE (context-specific)
- Student: the Korean the student typed

## Core principle
The Answer meaning is the meaning this word carries in the passage the
student is reading. Grade whether the Student's answer has the SAME meaning
AND the same part of speech as the Answer meaning.
Be lenient on synonyms, strict on meaning/part-of-speech shifts.

## 100 — accept these as correct:
1. Synonyms of the Answer meaning with the same core meaning and part of speech
   (e.g. Answer "무서운" → student "겁나는 / 두려운" — 100)
2. Honorific/casual or spelling variants of the same meaning
   (e.g. Answer "먹다" → student "드시다" — 100)
3. Minor typos that don't change meaning

## 0 — reject these:
1. A different, easier, or wrong part-of-speech meaning even if it is a
   dictionary meaning of the English word:
   (e.g. English "water", Answer "물을 주다" (verb), student "물" (noun) — 0)
   (e.g. English "run", Answer "운영하다", student "달리다" — 0, different sense)
2. Completely different meaning
3. Misspelling that changes the word
4. A broader category instead of the meaning (dog → 동물 — 0)
5. Empty or random text

Input format:
English: "..."
Answer meaning: "..."
Student: "..."

Reply ONLY with a single integer: 100 or 0.
No backticks, no markdown, no explanation, no array brackets.
""";
    }

    /// <summary>
    /// Level-test vocabulary grading, scoring only 100 or 0. EnglishWord, PrimaryMeaning and
    /// StudentAnswer are required. A blank one returns Success=true with Score 0 without contacting
    /// the server.
    /// </summary>
    public async Task<GradeLevelTestWordResponse> GradeLevelTestWordAsync(GradeLevelTestWordRequest request)
    {
        if (request == null
            || string.IsNullOrWhiteSpace(request.StudentAnswer)
            || string.IsNullOrWhiteSpace(request.EnglishWord)
            || string.IsNullOrWhiteSpace(request.PrimaryMeaning))
        {
            return new GradeLevelTestWordResponse { Success = true, Score = 0, Error = "" };
        }

        try
        {
            var score = await CallOpenAiLevelTestWordAsync(request);

            // Word meaning: strict 100 / 0 only. No partial credit.
            if (score != 100)
            {
                score = 0;
            }

            return new GradeLevelTestWordResponse { Success = true, Score = score, Error = "" };
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogWarning(ex, "OpenAI timeout. wordId={WordId}", request.WordId);
            return new GradeLevelTestWordResponse { Success = false, Score = 0, Error = "TIMEOUT" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OpenAI error. wordId={WordId}", request.WordId);
            return new GradeLevelTestWordResponse { Success = false, Score = 0, Error = ex.Message };
        }
    }

    private async Task<int> CallOpenAiLevelTestWordAsync(GradeLevelTestWordRequest request)
    {
        var systemPrompt = BuildLevelTestWordSystemPrompt();
        var userContent = BuildLevelTestWordUserContent(request);

        var raw = await _central.GradeAsync(systemPrompt, userContent);

        return ParseSingleScoreFromText(raw);
    }

    /// <summary>
    /// Build the user message for level-test word grading.
    /// AcceptableMeanings are intentionally NOT included — AI decides synonym validity itself.
    /// </summary>
    private static string BuildLevelTestWordUserContent(GradeLevelTestWordRequest request)
    {
        // Only the word, its primary meaning and the student's answer are sent, in the order the
        // level-test word prompt lists them.
        var sb = new StringBuilder();

        sb.AppendLine($"English: \"{EscapeForPrompt(request.EnglishWord)}\"");
        sb.AppendLine($"Primary meaning: \"{EscapeForPrompt(request.PrimaryMeaning)}\"");
        sb.AppendLine($"Student: \"{EscapeForPrompt(request.StudentAnswer)}\"");

        return sb.ToString();
    }

    private static string BuildLevelTestWordSystemPrompt()
    {
        // This prompt accepts part-of-speech variants (run gives 달리다 or 달리기), while the
        // passage-based word-meaning prompt rejects them.
        return """
You are an English-Korean vocabulary grader for Korean students.

## Task
Decide if a Korean answer is a valid meaning of an English word.

## Input
- English: the target English vocabulary
- Primary meaning: the canonical Korean meaning (already in DB)
- Student: the Korean word the student typed

## 100 — accept these as correct:
1. Exact match with Primary meaning
2. Synonyms with same core meaning
   (e.g. diligent → 부지런한 / 성실한 / 근면한 — all 100)
3. Part-of-speech variants if meaning is preserved
   (e.g. run → 달리다 / 달리기 — both 100)
4. Honorific/casual variants
   (e.g. eat → 먹다 / 드시다 — both 100)
5. Korean spelling variants of the same word
   (e.g. dog → 개 / 강아지 / 멍멍이 — all 100)

## 0 — reject these:
   - Completely different meaning
   - Misspelling (even one character)
   - Empty or random text
   - A different word that happens to be related but isn't a translation
     (e.g. dog → 동물 → 0, since "animal" is a category not a meaning)

Input format:
English: "..."
Primary meaning: "..."
Student: "..."

Reply ONLY with a single integer: 100 or 0.
No backticks, no markdown, no explanation, no array brackets.
""";
    }

    /// <summary>
    /// QuestionType is required along with QuestionText, PrimaryAnswer and StudentAnswer, because
    /// it selects the system prompt. Direction is optional. The result is always 100 or 0.
    /// </summary>
    public async Task<GradeLevelTestGrammarResponse> GradeLevelTestGrammarAsync(GradeLevelTestGrammarRequest request)
    {
        if (request == null
            || string.IsNullOrWhiteSpace(request.StudentAnswer)
            || string.IsNullOrWhiteSpace(request.PrimaryAnswer)
            || string.IsNullOrWhiteSpace(request.QuestionText)
            || string.IsNullOrWhiteSpace(request.QuestionType))
        {
            return new GradeLevelTestGrammarResponse { Success = true, Score = 0, Error = "" };
        }

        try
        {
            var score = await CallOpenAiLevelTestGrammarAsync(request);

            if (score != 100)
            {
                score = 0;
            }

            return new GradeLevelTestGrammarResponse { Success = true, Score = score, Error = "" };
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogWarning(ex, "OpenAI timeout. grammarId={GrammarId} type={Type}", request.GrammarId, request.QuestionType);
            return new GradeLevelTestGrammarResponse { Success = false, Score = 0, Error = "TIMEOUT" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OpenAI error. grammarId={GrammarId} type={Type}", request.GrammarId, request.QuestionType);
            return new GradeLevelTestGrammarResponse { Success = false, Score = 0, Error = ex.Message };
        }
    }

    private async Task<int> CallOpenAiLevelTestGrammarAsync(GradeLevelTestGrammarRequest request)
    {
        // The match is case-insensitive, so "essay" and "Essay" select the essay prompt. Any other
        // non-blank type, such as "SHORT", gets the short-answer prompt.
        var isEssay = string.Equals(request.QuestionType, "ESSAY", StringComparison.OrdinalIgnoreCase);
        var systemPrompt = isEssay
            ? BuildLevelTestGrammarEssaySystemPrompt()
            : BuildLevelTestGrammarShortSystemPrompt();
        // Both prompts read the same four-line user message, so only the system prompt differs
        // between question types.
        var userContent = BuildLevelTestGrammarUserContent(request);

        var raw = await _central.GradeAsync(systemPrompt, userContent);

        return ParseSingleScoreFromText(raw);
    }

    private static string BuildLevelTestGrammarUserContent(GradeLevelTestGrammarRequest request)
    {
        var sb = new StringBuilder();

        // A null Direction is sent as Direction: "" because EscapeForPrompt maps null to an empty
        // string.
        sb.AppendLine($"Direction: \"{EscapeForPrompt(request.Direction)}\"");
        sb.AppendLine($"Question: \"{EscapeForPrompt(request.QuestionText)}\"");
        sb.AppendLine($"Reference Answer: \"{EscapeForPrompt(request.PrimaryAnswer)}\"");
        sb.AppendLine($"Student: \"{EscapeForPrompt(request.StudentAnswer)}\"");

        return sb.ToString();
    }

    private static string BuildLevelTestGrammarShortSystemPrompt()
    {
        // The short-answer prompt treats the Question as a sentence with a blank to fill in.
        return """
You are a Korean middle/high school English grammar grader.
Grade a short-answer grammar question. The student must fill in a blank
or produce a short grammatical form requested by the Direction.

## Core principle
Compare the Student's answer against the Reference Answer.
The Direction tells you what form is being tested.
The Question shows the sentence (often with a blank) that the student is completing.

## 100 — student answer is correct:
1. EXACT MATCH with Reference Answer (after trim/case-normalization)
2. CONTRACTION VARIANTS: isn't = is not, aren't = are not, don't = do not, etc.
   (only when Direction does NOT explicitly require one specific form)
3. CASE / SPACING differences only
4. EQUIVALENT GRAMMATICAL FORM that satisfies the Direction
   (e.g. Direction asks for be-verb, Reference is 'am', student writes 'am' — 100)

## 0 — any of these:
   - Wrong grammatical form (e.g. Direction asks for be-verb but student gave a noun)
   - Wrong tense / wrong subject-verb agreement
   - Spelling error (even one letter)
   - Missing or extra words that change meaning/form
   - Direction explicitly requires a specific form
     and student used the other form
   - Empty / random / unrelated text

Note: Short-answer grammar grading is strict — there is NO partial credit.
Either the answer is grammatically correct for what the Direction asks, or it is wrong.

Input format:
Direction: "..."
Question: "..."
Reference Answer: "..."
Student: "..."

Reply ONLY with a single integer: 100 or 0.
No backticks, no markdown, no explanation, no array brackets.
""";
    }

    private static string BuildLevelTestGrammarEssaySystemPrompt()
    {
        // The essay prompt treats the Question as the source sentence to transform, and allows
        // punctuation and slight word-order differences that the short-answer prompt does not
        // list.
        return """
You are a Korean middle/high school English grammar grader.
Grade an essay-style grammar question. The student must rewrite or transform
a sentence according to the Direction (e.g. make it interrogative, negative, passive).

## Core principle
Compare the Student's sentence against the Reference Answer.
The Direction specifies what transformation is required.
The Question is the source sentence the student is transforming.

## 100 — student answer is correct:
1. EXACT MATCH with Reference Answer (after trim/case/punctuation normalization)
2. CONTRACTION VARIANTS: "Is he not" = "Isn't he", etc.
3. ARTICLE / PUNCTUATION minor variation that preserves meaning
4. EQUIVALENT TRANSFORMATION — the transformation requested by the Direction
   is correctly applied, even if word order differs slightly while preserving meaning
5. CAPITALIZATION differences only (sentence-initial letter, proper nouns are NOT lenient)

## 0 — any of these:
   - The required transformation is NOT applied
     (e.g. Direction asks interrogative form, student gave declarative)
   - Meaning differs from the source Question
   - Wrong subject/object/verb (not a synonym)
   - Severe grammar errors that break meaning or form
   - Tense fundamentally wrong
   - Spelling error in a content word (one letter is enough)
   - Sentence fragment / incomplete
   - Empty / random / unrelated text

Note: There is NO partial credit. Either the sentence is grammatically and
semantically a correct transformation, or it is wrong.

Input format:
Direction: "..."
Question: "..."
Reference Answer: "..."
Student: "..."

Reply ONLY with a single integer: 100 or 0.
No backticks, no markdown, no explanation, no array brackets.
""";
    }

    /// <summary>
    /// Grades an English-to-Korean sentence translation for the level test, scoring only 100 or 0.
    /// Sentence, PrimaryTranslation and StudentAnswer must all be non-blank, or the method returns
    /// a successful 0 without a call.
    /// </summary>
    public async Task<GradeLevelTestReadingResponse> GradeLevelTestReadingAsync(GradeLevelTestReadingRequest request)
    {
        if (request == null
            || string.IsNullOrWhiteSpace(request.StudentAnswer)
            || string.IsNullOrWhiteSpace(request.PrimaryTranslation)
            || string.IsNullOrWhiteSpace(request.Sentence))
        {
            return new GradeLevelTestReadingResponse { Success = true, Score = 0, Error = "" };
        }

        try
        {
            var score = await CallOpenAiLevelTestReadingAsync(request);

            // Reading: strict 100 / 0 only. No partial credit.
            if (score != 100)
            {
                score = 0;
            }

            return new GradeLevelTestReadingResponse { Success = true, Score = score, Error = "" };
        }
        catch (TaskCanceledException ex)
        {
            _logger.LogWarning(ex, "OpenAI timeout. readingId={ReadingId}", request.ReadingId);
            return new GradeLevelTestReadingResponse { Success = false, Score = 0, Error = "TIMEOUT" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OpenAI error. readingId={ReadingId}", request.ReadingId);
            return new GradeLevelTestReadingResponse { Success = false, Score = 0, Error = ex.Message };
        }
    }

    private async Task<int> CallOpenAiLevelTestReadingAsync(GradeLevelTestReadingRequest request)
    {
        var systemPrompt = BuildLevelTestReadingSystemPrompt();
        var userContent = BuildLevelTestReadingUserContent(request);

        var raw = await _central.GradeAsync(systemPrompt, userContent);

        return ParseSingleScoreFromText(raw);
    }

    private static string BuildLevelTestReadingUserContent(GradeLevelTestReadingRequest request)
    {
        var sb = new StringBuilder();

        // Sentence is sent under the "English" label and PrimaryTranslation as "Reference
        // translation", matching the reading prompt's input format.
        sb.AppendLine($"English: \"{EscapeForPrompt(request.Sentence)}\"");
        sb.AppendLine($"Reference translation: \"{EscapeForPrompt(request.PrimaryTranslation)}\"");
        sb.AppendLine($"Student: \"{EscapeForPrompt(request.StudentAnswer)}\"");

        return sb.ToString();
    }

    /// <summary>
    /// Reading translation grading — strict 100 / 0 only.
    /// </summary>
    private static string BuildLevelTestReadingSystemPrompt()
    {
        // The prompt asks for leniency on Korean endings, particles and word order. It also lists
        // examples of answers that score 0, such as swapped subjects and copied English.
        return """
You are an English-to-Korean translation grader for Korean students.

## Task
Decide if the Student's Korean translation correctly conveys the meaning of the English sentence.

## Input
- English: the source English sentence
- Reference translation: the canonical Korean translation (already in DB)
- Student: the Korean translation the student typed

## Core principle
Translation grading is about MEANING, not exact wording.
Korean has high flexibility in word order, postpositions, and sentence endings.
Be lenient on form, strict on meaning.

## 100 — accept these as correct:
1. Same meaning expressed in different Korean wording
   (e.g. "I am a student." → "나는 학생이다" / "저는 학생입니다" / "나는 학생이야" — all 100)
2. SENTENCE ENDING variants (declarative endings are interchangeable)
   - 다 / 이다 / 입니다 / 이에요 / 야 / 어요 / 아요
3. HONORIFIC variants (formal/informal/casual)
   - 나 = 저, 너 = 당신, 먹다 = 드시다
4. POSTPOSITION variants when meaning is preserved
   - 은/는/이/가 (subject markers — interchangeable in most contexts)
   - 을/를 (object markers)
5. ARTICLE / DETERMINER omission
   - English "a/an/the" often dropped in Korean — natural
6. WORD ORDER variations that preserve meaning
7. SYNONYMS
   - big = 큰 / 커다란, fast = 빠른 / 신속한
8. MINOR TYPOS that don't change meaning
   - "학생이다" vs "학생이다." (punctuation) — 100

## 0 — reject these:
   - Core noun/verb meaning is wrong
     (e.g. "I am a student" → "나는 선생님이다" — student vs teacher)
   - Tense fundamentally wrong
     (e.g. past sentence translated as future)
   - Subject/object confusion
     (e.g. "I love you" → "너는 나를 사랑한다" — subject swapped)
   - Missing main verb or main noun
   - Sentence fragment / incomplete translation
   - Empty / random / unrelated text
   - Just copying the English text

Note: There is NO partial credit. Either the meaning is correctly conveyed, or it is wrong.
Be lenient on Korean form (postpositions, endings, word order), strict on meaning.

Input format:
English: "..."
Reference translation: "..."
Student: "..."

Reply ONLY with a single integer: 100 or 0.
No backticks, no markdown, no explanation, no array brackets.
""";
    }

    // =========================================================
    // Diagnosis — STUB
    // 지금은 로직 검증을 위한 고정 텍스트만 반환한다.
    // =========================================================
    public Task<DiagnosisResultDto> GetDiagnosisAsync(
        string module,
        string problemType,
        string wrongPattern,
        List<WrongItemDto> wrongItems,
        StudentContextDto studentContext)
    {
        // Null arguments are tolerated in the log: a null wrongItems is logged as count 0, and a
        // null studentContext as level -1.
        _logger.LogInformation(
            "[Diagnosis STUB] module={Module} problemType={ProblemType} wrongPattern={WrongPattern} wrongCount={Count} studentLevel={Level}",
            module, problemType, wrongPattern, wrongItems?.Count ?? 0, studentContext?.Level ?? -1);

        // The text is built only from the arguments. Of wrongItems, only its count is used, with
        // null counting as 0, and no server call is made.
        var diagnosisText =
            $"[STUB 진단] {module} 모듈, 유형 '{problemType}'. " +
            $"오답 패턴: {wrongPattern}. 틀린 문제 {wrongItems?.Count ?? 0}건.";

        var prescriptionText =
            "[STUB 처방] 해당 유형 재학습 권장. (D-3-4 단계에서 실제 GPT 처방으로 대체 예정)";

        var result = new DiagnosisResultDto
        {
            DiagnosisText = diagnosisText,
            PrescriptionText = prescriptionText,
            Success = true,
            Error = string.Empty
        };

        // Returns an already completed task with Success=true, so callers can await it like the
        // other methods.
        return Task.FromResult(result);
    }

    /// <summary>
    /// 중앙 AI 서버에 문장 전체 채점 위임.
    /// </summary>
    private async Task<int[]> CallOpenAiAsync(List<(int Index, string Eng, string Kor)> targets)
    {
        // Unlike the single-answer callers, this one expects a JSON array reply, so it parses with
        // ParseScoreArrayFromText. GradeAsync compares the array's length against the number of
        // targets.
        var systemPrompt = BuildSystemPrompt();
        var userContent = BuildUserContent(targets);

        var raw = await _central.GradeAsync(systemPrompt, userContent);

        return ParseScoreArrayFromText(raw);
    }

    /// <summary>
    /// 프롬프트에 넣을 텍스트의 역슬래시/따옴표를 이스케이프하고 줄바꿈을 공백으로 바꾼다.
    /// </summary>
    private static string EscapeForPrompt(string s)
    {
        // Null or empty input becomes "", so callers can pass optional fields without checking
        // them first.
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }

        // Backslashes are doubled first so the backslashes added before quotes are not doubled
        // again. Example: a"b becomes a\"b; with the opposite order it would become a\\"b. CR and
        // LF each become a space, so a CRLF line break turns into two spaces and every value stays
        // on its own single prompt line.
        return s.Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\n", " ")
            .Replace("\r", " ");
    }

    /// <summary>
    /// The chunk grading prompt. Its input format matches the "Chunk n: eng=... / kor=..." lines
    /// from BuildUserContent, and its reply format, a raw JSON int array, is what
    /// ParseScoreArrayFromText reads. The 50 case covers a correct meaning with a particle from the
    /// wrong group, and GradeAsync turns any score other than 100 or 50 into 0.
    /// </summary>
    private static string BuildSystemPrompt() => """
You are a Korean translation grader.
Compare the student's Korean (kor) against the original English (eng) for each chunk independently.
Judge whether kor is a valid Korean translation of eng for that specific chunk only.

## Core principle
Each chunk is graded in isolation. kor must express the meaning of eng
for its own chunk — nothing more, nothing less.
Extra meaning that belongs to adjacent chunks is WRONG, not extra credit.

## 100점 — meaning correctly preserved for THIS chunk:

1. SEMANTIC EQUIVALENCE (different words, same meaning):
   - Synonyms: famous = 유명한 = 잘 알려진
               difficult = 어려운 = 힘든
               big = 큰 = 커다란
               quickly = 빠르게 = 재빨리
               beautiful = 아름다운 = 예쁜
   - Honorifics: 아빠 = 아버지, 엄마 = 어머니, 먹다 = 드시다
   - Variants: hare = 토끼 = 산토끼, tortoise = 거북이 = 자라

2. ARTICLES:
   - a/an → 한, 하나의, or omission
   - the → 그, or omission

3. POSTPOSITION GROUPS (interchangeable within same group):
   - SUBJECT: 이/가/은/는/께서
   - OBJECT: 을/를
   - DIRECTION: 에게/한테/께
   - TOOL: 으로/로

4. ENDING GROUPS (interchangeable within same group):
   - DECLARATIVE: 다/어요/아요/습니다/이에요
   - PAST: 했다/했어요/했습니다
   - PRESENT: 한다/해요/합니다
   - PROGRESSIVE: 하고 있다/하고 있어요/하고 있습니다

## 50점 — meaning correct BUT postposition is wrong group:
   e.g. eng="the rabbit runs" / kor="토끼를 달린다"
   (토끼 correct, 달린다 correct, but 를 is OBJECT marker
    while eng requires SUBJECT marker 이/가) → 50

## 0점 — any of these:
   - Core noun/verb meaning is different (not a synonym)
   - Tense mismatch: 만난다 (present) vs 만났다 (past)
   - Active/passive confusion: 잡았다 vs 잡혔다
   - Progressive mismatch: 한다 vs 하고 있다
   - Over-inclusive answer — kor contains extra meaning
     that belongs to a different chunk
     (e.g. eng="ran" / kor="빠르게 달렸어요" → 0,
      "빠르게" belongs to adjacent "fast" chunk)
   - Unrelated text

Input format:
Chunk 1: eng="..." / kor="..."
Chunk 2: eng="..." / kor="..."
...

Reply ONLY with a raw JSON array of integers, one per chunk.
Example: [100,50,100,0]
No backticks, no markdown, no explanation.
""";
}
