/*
 * Fetches pending diagnoses, students with a learning card and today's module status, and
 * acknowledges a diagnosis, all through the injected IApiService. Each read method takes the JSON
 * string from a GET and deserializes it into a private response DTO list, matching property names
 * case-insensitively. It then copies each DTO field by field into a shared model type, so the wire
 * shape and the model can differ without affecting callers. The two pending-diagnosis queries
 * share DeserializeList. Acknowledgement is the only write, and it reports success through the
 * HTTP status alone.
 */
using System.Linq;
using System.Text.Json;
using Odyssey.WPF.Common.Services.Network;
using Odyssey.WPF.Common.Models.Diagnosis;

namespace Odyssey.WPF.Teacher.Services.Network.ApiClients
{
    public class DiagnosisApiClient
    {
        private readonly IApiService _api;

        /// <summary>
        /// The client keeps only this service reference and holds no per-call state, so one
        /// instance can serve repeated calls.
        /// </summary>
        public DiagnosisApiClient(IApiService api)
        {
            _api = api;
        }

        /// <summary>
        /// This pending query filters by academy through a query-string parameter, while the
        /// per-student variant below uses a path segment; both map their rows the same way.
        /// </summary>
        public async Task<List<PendingDiagnosis>> GetPendingForAcademyAsync(
            string academyCode)
        {
            var json = await _api.GetAsync(
                $"/api/diagnosis/pending?academy_code={academyCode}");
            return DeserializeList(json);
        }

        public async Task<List<PendingDiagnosis>> GetPendingForStudentAsync(
            int studentId)
        {
            var json = await _api.GetAsync(
                $"/api/diagnosis/pending/{studentId}");
            return DeserializeList(json);
        }

        /// <summary>
        /// Only the status code is inspected and the response body is never read. Any status from
        /// 200 to 299 gives true, and any other status, such as 404 or 500, gives false rather than
        /// an exception raised by this method.
        /// </summary>
        public async Task<bool> AcknowledgeAsync(long pendingId, int teacherId)
        {
            // The anonymous object serializes with a single property named after the teacherId
            // parameter.
            var resp = await _api.PostRawAsync(
                $"/api/diagnosis/{pendingId}/acknowledge",
                new { teacherId });
            return resp.IsSuccessStatusCode;
        }

        /// <summary>
        /// 학습카드 있는 학생 목록.
        /// </summary>
        public async Task<List<StudentCardBasic>> GetStudentsWithCardAsync(
            string academyCode)
        {
            var json = await _api.GetAsync($"/api/diagnosis/students-with-card?academy_code={academyCode}");
            // A body of the JSON literal null deserializes to null, and the fallback turns that
            // into an empty list. Malformed JSON still throws JsonException out of this method.
            var dtos = JsonSerializer.Deserialize<List<StudentCardBasicResponseDto>>(json, JsonOpts)
                       ?? new List<StudentCardBasicResponseDto>();
            // Only these four fields reach the model; any other field in the response is dropped.
            return dtos.Select(d => new StudentCardBasic
            {
                StudentId   = d.StudentId,
                StudentCode = d.StudentCode,
                Name        = d.Name,
                ClassId     = d.ClassId,
            }).ToList();
        }

        /// <summary>
        /// 학생 1명의 오늘의 진단 모듈 status.
        /// </summary>
        public async Task<List<ModuleStatusRow>> GetTodayModulesAsync(int studentId)
        {
            var json = await _api.GetAsync($"/api/diagnosis/today-modules/{studentId}");
            // Null handling follows the same pattern as the other reads: a null body yields an
            // empty list.
            var dtos = JsonSerializer.Deserialize<List<ModuleStatusResponseDto>>(json, JsonOpts)
                       ?? new List<ModuleStatusResponseDto>();
            return dtos.Select(d => new ModuleStatusRow
            {
                Module           = d.Module,
                Status           = d.Status,
                BestScore        = d.BestScore,
                AttemptCount     = d.AttemptCount,
                PositionLabel    = d.PositionLabel,
                CompletedAt      = d.CompletedAt,
                SessionStartedAt = d.SessionStartedAt,
                ResultId         = d.ResultId,
                Level            = d.Level,
                UnitNo           = d.UnitNo,
            }).ToList();
        }

        // -- helpers ------------------------------------------------------
        private static List<PendingDiagnosis> DeserializeList(string json)
        {
            // Both pending-diagnosis endpoints return the same row shape, which is why one helper
            // serves them.
            var dtos = JsonSerializer.Deserialize<List<PendingDiagnosisResponseDto>>(json, JsonOpts)
                       ?? new List<PendingDiagnosisResponseDto>();
            // Nullable wire fields such as DiagnosisId, PrescriptionText and AcknowledgedBy pass
            // through unchanged. CreatedAt and AcknowledgedAt stay strings, so no date parsing
            // happens in this client.
            return dtos.Select(d => new PendingDiagnosis
            {
                PendingId        = d.PendingId,
                StudentId        = d.StudentId,
                StudentName      = d.StudentName,
                Module           = d.Module,
                ResultId         = d.ResultId,
                DiagnosisId      = d.DiagnosisId,
                DiagnosisText    = d.DiagnosisText,
                PrescriptionText = d.PrescriptionText,
                WrongItems       = d.WrongItems,
                Score            = d.Score,
                Source           = d.Source,
                CreatedAt        = d.CreatedAt,
                AcknowledgedAt   = d.AcknowledgedAt,
                AcknowledgedBy   = d.AcknowledgedBy,
            }).ToList();
        }

        /// <summary>
        /// With case-insensitive matching, a camelCase field such as pendingId binds to PendingId
        /// without attributes. This single options instance is reused by every deserialization in
        /// the class.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts =
            new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Initializers like string.Empty apply only when a field is absent from the JSON; an
        /// explicit null in the payload is still assigned.
        /// </summary>
        private class PendingDiagnosisResponseDto
        {
            public long PendingId { get; set; }
            public int StudentId { get; set; }
            public string StudentName { get; set; } = string.Empty;
            public string Module { get; set; } = string.Empty;
            public long ResultId { get; set; }
            public long? DiagnosisId { get; set; }
            public string DiagnosisText { get; set; } = string.Empty;
            public string? PrescriptionText { get; set; }
            public string? WrongItems { get; set; }
            public int Score { get; set; }
            public string Source { get; set; } = string.Empty;
            public string CreatedAt { get; set; } = string.Empty;
            public string? AcknowledgedAt { get; set; }
            public int? AcknowledgedBy { get; set; }
        }

        private class StudentCardBasicResponseDto
        {
            public int StudentId { get; set; }
            public string StudentCode { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public int ClassId { get; set; }
        }

        private class ModuleStatusResponseDto
        {
            public string Module { get; set; } = string.Empty;
            /// <summary>
            /// When the server omits the status field, a row reads as NotStarted instead of an
            /// empty string.
            /// </summary>
            public string Status { get; set; } = "NotStarted";
            public int BestScore { get; set; }
            public int AttemptCount { get; set; }
            public string PositionLabel { get; set; } = string.Empty;
            public string? CompletedAt { get; set; }
            public string? SessionStartedAt { get; set; }
            public long? ResultId { get; set; }
            public int Level { get; set; }
            public int UnitNo { get; set; }
        }

    }
}
