/*
 * Wraps the mini server's student endpoints for the teacher app: listing active and deleted
 * students, adding, updating, deactivating and restoring a student, and reading or changing
 * per-module progress rows. Read methods return deserialized lists and fall back to an empty list
 * when the body is JSON null. Write methods turn any non-success status into ApiResult.Fail with a
 * message from ExtractMessageAsync. Add and restore fill missing homework and pace maps from the
 * activation map. A new student's academy code comes from the shared AcademyContext that login
 * sets and logout clears.
 */
using System.Text.Json;

using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.Services.App;
using Odyssey.WPF.Common.Services.Network;

namespace Odyssey.WPF.Teacher.Services.Network.ApiClients
{
    /// <summary>
    /// 학생 + 모듈별 진행 정보 CRUD. 미니서버 REST 호출 전담.
    /// </summary>
    public class StudentApiClient
    {
        private readonly IApiService _api;
        private readonly AcademyContext _academyContext;

        public StudentApiClient(IApiService api, AcademyContext academyContext)
        {
            _api = api;
            _academyContext = academyContext;
        }

        /// <summary>
        /// Only the listed fields are copied, so any other StudentInfo members keep their defaults.
        /// </summary>
        public async Task<List<StudentInfo>> GetAllStudentsAsync()
        {
            var json = await _api.GetAsync("/api/students");
            var dtos = JsonSerializer.Deserialize<List<StudentSummaryDto>>(json, JsonOpts) ?? new();
            return dtos.Select(d => new StudentInfo
            {
                StudentId = d.StudentId,
                AcademyCode = d.AcademyCode,
                StudentCode = d.StudentCode,
                Name = d.Name,
                Level = d.Level,
                OrientationCompleted = d.OrientationCompleted,
                ClassId = d.ClassId,
            }).ToList();
        }

        /// <summary>
        /// Uses the same DTO and mapping as GetAllStudentsAsync, so a change to one mapping has to
        /// be repeated in the other.
        /// </summary>
        public async Task<List<StudentInfo>> GetDeletedStudentsAsync()
        {
            var json = await _api.GetAsync("/api/students/deleted");
            var dtos = JsonSerializer.Deserialize<List<StudentSummaryDto>>(json, JsonOpts) ?? new();
            return dtos.Select(d => new StudentInfo
            {
                StudentId = d.StudentId,
                AcademyCode = d.AcademyCode,
                StudentCode = d.StudentCode,
                Name = d.Name,
                Level = d.Level,
                OrientationCompleted = d.OrientationCompleted,
                ClassId = d.ClassId,
            }).ToList();
        }

        public async Task<ApiResult> AddStudentAsync(
            string studentCode, string name, int level,
            Dictionary<string, int> moduleLevels,
            Dictionary<string, int> moduleActivations,
            Dictionary<string, int>? moduleHomeworks = null,
            Dictionary<string, int>? modulePaces = null)
        {
            // The academy code is read at call time, so whatever AcademyContext.Code holds at that
            // moment is sent, including after a logout has cleared it.
            var req = new
            {
                academyCode = _academyContext.Code,
                studentCode,
                name,
                level,
                moduleLevels,
                moduleActivations,
                moduleHomeworks = moduleHomeworks ?? BuildDefaultHomeworks(moduleActivations),
                modulePaces = modulePaces ?? BuildDefaultPaces(moduleActivations)
            };
            // Exceptions from PostRawAsync are not caught here; only HTTP status failures become
            // ApiResult.Fail.
            var resp = await _api.PostRawAsync("/api/students", req);
            if (resp.IsSuccessStatusCode)
            {
                return ApiResult.Success();
            }
            return ApiResult.Fail(await ExtractMessageAsync(resp));
        }

        /// <summary>
        /// Copies each activation flag as the homework flag, so {WORD:1, GRAMMAR:0} gives homework
        /// {WORD:1, GRAMMAR:0}. It returns a new dictionary, so later edits to one map don't touch
        /// the other.
        /// </summary>
        private static Dictionary<string, int> BuildDefaultHomeworks(Dictionary<string, int> activations)
        {
            var result = new Dictionary<string, int>();
            foreach (var kvp in activations)
            {
                result[kvp.Key] = kvp.Value;
            }
            return result;
        }

        /// <summary>
        /// Every key gets pace 1 whatever its activation: {WORD:1, GRAMMAR:0} gives {WORD:1,
        /// GRAMMAR:1}.
        /// </summary>
        private static Dictionary<string, int> BuildDefaultPaces(Dictionary<string, int> activations)
        {
            var result = new Dictionary<string, int>();
            foreach (var kvp in activations)
            {
                result[kvp.Key] = 1;
            }
            return result;
        }

        /// <summary>
        /// Only name, code and level are sent, and no module maps are part of this request.
        /// </summary>
        public async Task<ApiResult> UpdateStudentAsync(
            int studentId, string name, string studentCode, int level)
        {
            var req = new { name, studentCode, level };
            var resp = await _api.PutRawAsync($"/api/students/{studentId}", req);
            if (resp.IsSuccessStatusCode)
            {
                return ApiResult.Success();
            }
            return ApiResult.Fail(await ExtractMessageAsync(resp));
        }

        /// <summary>
        /// Sends an HTTP DELETE to the student resource. This client also has a separate
        /// deleted-students list and a restore call.
        /// </summary>
        public async Task<ApiResult> DeactivateStudentAsync(int studentId)
        {
            var resp = await _api.DeleteRawAsync($"/api/students/{studentId}");
            if (resp.IsSuccessStatusCode)
            {
                return ApiResult.Success();
            }
            return ApiResult.Fail(await ExtractMessageAsync(resp));
        }

        /// <summary>
        /// Unlike AddStudentAsync, no academy code or level is sent. The homework and pace maps get
        /// the same defaults.
        /// </summary>
        public async Task<ApiResult> RestoreStudentAsync(
            int studentId, string name, string studentCode,
            Dictionary<string, int> moduleLevels,
            Dictionary<string, int> moduleActivations,
            Dictionary<string, int>? moduleHomeworks = null,
            Dictionary<string, int>? modulePaces = null)
        {
            var req = new
            {
                name,
                studentCode,
                moduleLevels,
                moduleActivations,
                moduleHomeworks = moduleHomeworks ?? BuildDefaultHomeworks(moduleActivations),
                modulePaces = modulePaces ?? BuildDefaultPaces(moduleActivations)
            };
            var resp = await _api.PostRawAsync($"/api/students/{studentId}/restore", req);
            if (resp.IsSuccessStatusCode)
            {
                return ApiResult.Success();
            }
            return ApiResult.Fail(await ExtractMessageAsync(resp));
        }

        /// <summary>
        /// Calls the same endpoint as ProgressApiClient but deserializes straight into
        /// UserLocRecord, which also keeps IsStudy, IsHomework and Pace.
        /// </summary>
        public async Task<List<UserLocRecord>> GetUserLocsAsync(int studentId)
        {
            var json = await _api.GetAsync($"/api/students/{studentId}/userlocs");
            return JsonSerializer.Deserialize<List<UserLocRecord>>(json, JsonOpts) ?? new();
        }

        public async Task<ApiResult> UpdateUserLocAsync(
            int studentId, string moduleName, int currentLevel, int isStudy,
            int? isHomework = null, int? pace = null)
        {
            // isHomework defaults to isStudy and pace defaults to 1. For example,
            // UpdateUserLocAsync(5, "WORD", 3, 0) sends currentLevel 3, isStudy 0, isHomework 0
            // and pace 1. The moduleName goes into the path as given.
            var req = new
            {
                currentLevel,
                isStudy,
                isHomework = isHomework ?? isStudy,
                pace = pace ?? 1
            };
            var resp = await _api.PutRawAsync($"/api/students/{studentId}/userloc/{moduleName}", req);
            if (resp.IsSuccessStatusCode)
            {
                return ApiResult.Success();
            }
            return ApiResult.Fail(await ExtractMessageAsync(resp));
        }

        /// <summary>
        /// Builds the failure message in this order. An empty body gives the status code only, and
        /// JSON with a non-blank "error" gives that text. Any other JSON gives the status plus the
        /// raw body. Any exception, such as a plain-text body "conflict" on a 409, falls back to
        /// "서버 오류 (409)".
        /// </summary>
        private static async Task<string> ExtractMessageAsync(HttpResponseMessage resp)
        {
            try
            {
                var body = await resp.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(body))
                {
                    return $"서버 오류 ({(int)resp.StatusCode})";
                }
                var dto = JsonSerializer.Deserialize<ErrorDto>(body, JsonOpts);
                if (!string.IsNullOrWhiteSpace(dto?.Message))
                {
                    return dto.Message;
                }
                return $"서버 오류 ({(int)resp.StatusCode}): {body}";
            }
            catch
            {
                return $"서버 오류 ({(int)resp.StatusCode})";
            }
        }

        /// <summary>
        /// One case-insensitive options instance is shared by every deserialization in this class.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts =
            new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// It is public because GetUserLocsAsync returns it to callers. StudyPhase and UpdatedAt
        /// are empty strings when the JSON omits them.
        /// </summary>
        public class UserLocRecord
        {
            public long LocId { get; set; }
            public string ModuleName { get; set; } = "";
            public int CurrentLevel { get; set; }
            public int CurrentUnitId { get; set; }
            public int CurrentWordNo { get; set; }
            public int DailyWordCount { get; set; }
            public string StudyPhase { get; set; } = "";
            public int IsStudy { get; set; }
            public int IsHomework { get; set; }
            public int Pace { get; set; }
            public string? PrepStartDate { get; set; }
            public string UpdatedAt { get; set; } = "";
        }

        private class StudentSummaryDto
        {
            public int StudentId { get; set; }
            public string AcademyCode { get; set; } = "";
            public string StudentCode { get; set; } = "";
            public string Name { get; set; } = "";
            public int Level { get; set; }
            public bool OrientationCompleted { get; set; }
            public int ClassId { get; set; }
        }

        /// <summary>
        /// The explicit name binds the server's "error" key to Message.
        /// </summary>
        private class ErrorDto
        {
            [System.Text.Json.Serialization.JsonPropertyName("error")]
            public string? Message { get; set; }
        }
    }
}
