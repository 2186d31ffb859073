/*
 * Grades single level-test answers for the word, grammar and reading sections, and each endpoint
 * follows the same flow. It rejects a missing request or a non-positive item id. It then looks up
 * a stored right/wrong verdict keyed by item id and answer text, and a hit answers at once with
 * 100 or 0. On a miss it asks the OpenAI service to grade, logs the outcome and, when grading
 * succeeded, stores whether the score was exactly 100 so that an identical answer later skips the
 * model. Failures in the lookup or the store are logged and never stop the response.
 */
using Microsoft.AspNetCore.Mvc;
using Odyssey.WebAPI.Models.Scoring;
using Odyssey.WebAPI.Services.Database;
using Odyssey.WebAPI.Services.External;

namespace Odyssey.WebAPI.Controllers.Results
{
    [ApiController]
    [Route("api/level-test")]
    public class LevelTestResultController : ControllerBase
    {
        /// <summary>
        /// Holds one boolean verdict per item id and answer text for each section; it is read
        /// before model grading and written after it.
        /// </summary>
        private readonly MiniServerLearnedDb _learnedDb;
        /// <summary>
        /// Reached only when no stored verdict is found.
        /// </summary>
        private readonly OpenAiService _openAi;
        private readonly ILogger<LevelTestResultController> _logger;

        public LevelTestResultController(
            MiniServerLearnedDb learnedDb,
            OpenAiService openAi,
            ILogger<LevelTestResultController> logger
        )
        {
            _learnedDb = learnedDb;
            _openAi = openAi;
            _logger = logger;
        }

        [HttpPost("grade-word")]
        public async Task<IActionResult> GradeWord([FromBody] GradeLevelTestWordRequest request)
        {
            // A missing body or an id of zero or less is answered with HTTP 200 and Success false,
            // not an error status, so callers must check Success.
            if (request == null || request.WordId <= 0)
            {
                return Ok(new GradeLevelTestWordResponse
                {
                    Success = false,
                    Score = 0,
                    Error = "Empty request"
                });
            }

            // Only null is replaced here, with no trimming or case change, so the exact text sent
            // becomes the lookup and storage key.
            string normalized = request.StudentAnswer ?? "";

            // Null means no stored verdict, and it stays null when the lookup throws.
            bool? cached = null;

            try
            {
                cached = await _learnedDb.GetLevelTestWordAnswerAsync(
                    request.WordId,
                    normalized
                );
            }
            catch (Exception ex)
            {
                // A failed lookup is logged and treated as a miss, so grading falls through to the
                // model instead of failing the request.
                _logger.LogWarning(
                    ex,
                    "[LevelTest] LEARNED lookup failed. wordId={WordId} answer={Answer}",
                    request.WordId,
                    normalized
                );
            }

            if (cached.HasValue)
            {
                _logger.LogInformation(
                    "[LevelTest] LEARNED HIT wordId={WordId} answer={Answer} isCorrect={IsCorrect}",
                    request.WordId,
                    normalized,
                    cached.Value
                );

                // Stored verdicts are booleans, so a hit can only yield 100 or 0.
                return Ok(new GradeLevelTestWordResponse
                {
                    Success = true,
                    Score = cached.Value ? 100 : 0,
                    Error = ""
                });
            }

            // The whole request goes to the model, and its response is returned unchanged whether
            // it succeeded or not.
            GradeLevelTestWordResponse gptResult =
                await _openAi.GradeLevelTestWordAsync(request);

            _logger.LogInformation(
                "[LevelTest] GPT wordId={WordId} answer={Answer} success={Success} score={Score} error={Error}",
                request.WordId,
                normalized,
                gptResult.Success,
                gptResult.Score,
                gptResult.Error
            );

            // Only successful grades are stored, so after a failed model call the next identical
            // answer calls the model again.
            if (gptResult.Success)
            {
                try
                {
                    // Any score other than exactly 100 is stored as wrong. For example, a model
                    // score of 80 is returned now, but a later identical answer gets 0 from the
                    // stored verdict.
                    await _learnedDb.UpsertLevelTestWordAnswerAsync(
                        request.WordId,
                        normalized,
                        gptResult.Score == 100
                    );
                }
                catch (Exception ex)
                {
                    // A failed upsert only loses the stored verdict; the model's grade is still
                    // returned.
                    _logger.LogWarning(
                        ex,
                        "[LevelTest] LEARNED upsert failed. wordId={WordId} answer={Answer}",
                        request.WordId,
                        normalized
                    );
                }
            }

            return Ok(gptResult);
        }

        [HttpPost("grade-grammar")]
        public async Task<IActionResult> GradeGrammar([FromBody] GradeLevelTestGrammarRequest request)
        {
            // Same flow as GradeWord, keyed by grammar id. QuestionType is only logged and is not
            // passed to the lookup or the upsert, so one stored verdict covers every question type
            // for the same grammar id and answer.
            if (request == null || request.GrammarId <= 0)
            {
                return Ok(new GradeLevelTestGrammarResponse
                {
                    Success = false,
                    Score = 0,
                    Error = "Empty request"
                });
            }

            string normalized = request.StudentAnswer ?? "";

            bool? cached = null;

            try
            {
                // The key is the grammar id and the answer text only.
                cached = await _learnedDb.GetLevelTestGrammarAnswerAsync(
                    request.GrammarId,
                    normalized
                );
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "[LevelTest] GRAMMAR LEARNED lookup failed. grammarId={GrammarId} answer={Answer}",
                    request.GrammarId,
                    normalized
                );
            }

            if (cached.HasValue)
            {
                _logger.LogInformation(
                    "[LevelTest] GRAMMAR LEARNED HIT grammarId={GrammarId} type={Type} answer={Answer} isCorrect={IsCorrect}",
                    request.GrammarId,
                    request.QuestionType,
                    normalized,
                    cached.Value
                );

                return Ok(new GradeLevelTestGrammarResponse
                {
                    Success = true,
                    Score = cached.Value ? 100 : 0,
                    Error = ""
                });
            }

            // On a miss the full request, including QuestionType, goes to the model.
            GradeLevelTestGrammarResponse gptResult =
                await _openAi.GradeLevelTestGrammarAsync(request);

            _logger.LogInformation(
                "[LevelTest] GRAMMAR GPT grammarId={GrammarId} type={Type} answer={Answer} success={Success} score={Score} error={Error}",
                request.GrammarId,
                request.QuestionType,
                normalized,
                gptResult.Success,
                gptResult.Score,
                gptResult.Error
            );

            if (gptResult.Success)
            {
                try
                {
                    // A score of 100 is stored as correct, and any other successful score as
                    // wrong.
                    await _learnedDb.UpsertLevelTestGrammarAnswerAsync(
                        request.GrammarId,
                        normalized,
                        gptResult.Score == 100
                    );
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "[LevelTest] GRAMMAR LEARNED upsert failed. grammarId={GrammarId} answer={Answer}",
                        request.GrammarId,
                        normalized
                    );
                }
            }

            return Ok(gptResult);
        }

        [HttpPost("grade-reading")]
        public async Task<IActionResult> GradeReading([FromBody] GradeLevelTestReadingRequest request)
        {
            // Same flow again for reading items, keyed by reading id and answer text.
            if (request == null || request.ReadingId <= 0)
            {
                return Ok(new GradeLevelTestReadingResponse
                {
                    Success = false,
                    Score = 0,
                    Error = "Empty request"
                });
            }

            string normalized = request.StudentAnswer ?? "";

            bool? cached = null;

            try
            {
                // Any exception here leaves cached null and sends the answer to the model.
                cached = await _learnedDb.GetLevelTestReadingAnswerAsync(
                    request.ReadingId,
                    normalized
                );
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "[LevelTest] READING LEARNED lookup failed. readingId={ReadingId} answer={Answer}",
                    request.ReadingId,
                    normalized
                );
            }

            if (cached.HasValue)
            {
                _logger.LogInformation(
                    "[LevelTest] READING LEARNED HIT readingId={ReadingId} answer={Answer} isCorrect={IsCorrect}",
                    request.ReadingId,
                    normalized,
                    cached.Value
                );

                return Ok(new GradeLevelTestReadingResponse
                {
                    Success = true,
                    Score = cached.Value ? 100 : 0,
                    Error = ""
                });
            }

            GradeLevelTestReadingResponse gptResult =
                await _openAi.GradeLevelTestReadingAsync(request);

            _logger.LogInformation(
                "[LevelTest] READING GPT readingId={ReadingId} answer={Answer} success={Success} score={Score} error={Error}",
                request.ReadingId,
                normalized,
                gptResult.Success,
                gptResult.Score,
                gptResult.Error
            );

            if (gptResult.Success)
            {
                try
                {
                    // As with word and grammar, only a score of exactly 100 is stored as correct,
                    // so partial reading scores come back as 0 on later hits.
                    await _learnedDb.UpsertLevelTestReadingAnswerAsync(
                        request.ReadingId,
                        normalized,
                        gptResult.Score == 100
                    );
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "[LevelTest] READING LEARNED upsert failed. readingId={ReadingId} answer={Answer}",
                        request.ReadingId,
                        normalized
                    );
                }
            }

            // The model's response, failed or not, is returned with HTTP 200.
            return Ok(gptResult);
        }
    }
}
