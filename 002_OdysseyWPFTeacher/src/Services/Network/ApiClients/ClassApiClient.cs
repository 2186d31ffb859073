/*
 * Wraps the class endpoints: listing, the last schedule, create, update, delete, moving a student
 * and saving display order. Reads never report failure: the list falls back to an empty list and
 * the schedule falls back to "12345". Writes return ApiResult, with the failure text built by
 * ExtractMessageAsync from the error body. ToInfo converts the wire DTO to ClassInfo, turning the
 * integer IsSystem into a bool. JsonOpts is shared by every deserialization here.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.Services.Network;

namespace Odyssey.WPF.Teacher.Services.Network.ApiClients;

/// <summary>
/// Classes API 클라이언트
/// 반 CRUD + 학생 반 이동 + 순서 변경 + 마지막 수업 요일 조회
/// </summary>
public class ClassApiClient
{
    private readonly IApiService _api;

    public ClassApiClient(IApiService api)
    {
        _api = api;
    }

    /// <summary>
    /// 반 전체 목록
    /// </summary>
    public async Task<List<ClassInfo>> GetAllAsync()
    {
        var response = await _api.GetRawAsync("/api/classes");
        // Not-found, other failures and a null body all produce an empty list. A caller cannot
        // tell "no classes" from a failed request.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new List<ClassInfo>();
        }
        if (!response.IsSuccessStatusCode)
        {
            return new List<ClassInfo>();
        }

        var json = await response.Content.ReadAsStringAsync();
        var dtos = JsonSerializer.Deserialize<List<ClassDto>>(json, JsonOpts);
        if (dtos is null)
        {
            return new List<ClassInfo>();
        }

        // Select keeps the server's order, so the list order is whatever the endpoint returned.
        return dtos.Select(ToInfo).ToList();
    }

    /// <summary>
    /// 마지막 수업 요일 조회 (실패 또는 값 없음은 "12345" 폴백)
    /// </summary>
    public async Task<string> GetLastScheduleAsync()
    {
        // Unlike GetAllAsync there is no separate not-found branch; every unsuccessful status
        // gives the fallback.
        var response = await _api.GetRawAsync("/api/classes/last-schedule");
        if (!response.IsSuccessStatusCode)
        {
            return "12345";
        }

        var json = await response.Content.ReadAsStringAsync();
        var dto = JsonSerializer.Deserialize<LastScheduleDto>(json, JsonOpts);
        // A null dto, a null ScheduleDays, an empty string and whitespace all fall back to
        // "12345". Any other string is returned unchanged, without validation.
        return string.IsNullOrWhiteSpace(dto?.ScheduleDays) ? "12345" : dto.ScheduleDays;
    }

    /// <summary>
    /// 반 등록 (이름은 보내지 않고 요일만 전달)
    /// </summary>
    public async Task<ApiResult<ClassInfo>> CreateAsync(string scheduleDays)
    {
        // Only the schedule days are sent. The ClassInfo returned to the caller comes entirely
        // from the response body.
        var request = new CreateClassRequest { ScheduleDays = scheduleDays };
        var response = await _api.PostRawAsync("/api/classes", request);
        if (!response.IsSuccessStatusCode)
        {
            var message = await ExtractMessageAsync(response);
            return ApiResult<ClassInfo>.Fail(message);
        }

        var json = await response.Content.ReadAsStringAsync();
        // A success status whose body is literal JSON null fails with the parse message rather
        // than returning an empty class.
        var dto = JsonSerializer.Deserialize<ClassDto>(json, JsonOpts);
        if (dto is null)
        {
            return ApiResult<ClassInfo>.Fail("응답 파싱에 실패했습니다.");
        }

        return ApiResult<ClassInfo>.Success(ToInfo(dto));
    }

    /// <summary>
    /// 반 수정 (이름 + 요일)
    /// </summary>
    public async Task<ApiResult> UpdateAsync(int classId, string name, string scheduleDays)
    {
        var request = new UpdateClassRequest { Name = name, ScheduleDays = scheduleDays };
        // classId goes straight into the route, and name and scheduleDays are sent as given, with
        // no checks on the client side.
        var response = await _api.PutRawAsync($"/api/classes/{classId}", request);
        if (response.IsSuccessStatusCode)
        {
            return ApiResult.Success();
        }
        var message = await ExtractMessageAsync(response);
        return ApiResult.Fail(message);
    }

    /// <summary>
    /// 반 삭제
    /// </summary>
    public async Task<ApiResult> DeleteAsync(int classId)
    {
        var response = await _api.DeleteRawAsync($"/api/classes/{classId}");
        if (response.IsSuccessStatusCode)
        {
            return ApiResult.Success();
        }
        var message = await ExtractMessageAsync(response);
        return ApiResult.Fail(message);
    }

    /// <summary>
    /// 학생 반 배정
    /// </summary>
    public async Task<ApiResult> MoveStudentAsync(int studentId, int classId)
    {
        var request = new StudentClassUpdateRequest { ClassId = classId };
        // The change goes to the student resource, not to a classes route; only the target ClassId
        // is in the body.
        var response = await _api.PutRawAsync($"/api/students/{studentId}/class", request);
        if (response.IsSuccessStatusCode)
        {
            return ApiResult.Success();
        }
        var message = await ExtractMessageAsync(response);
        return ApiResult.Fail(message);
    }

    /// <summary>
    /// 반 표시 순서 일괄 갱신 (반관리 화면에서 사용자 지정 순서 저장)
    /// </summary>
    public async Task<ApiResult> ReorderAsync(int[] orderedClassIds)
    {
        // The whole ordered array is sent in one request, so the position of each ID carries the
        // order. Failure leaves nothing to roll back on the client.
        var request = new ReorderClassesRequest { OrderedClassIds = orderedClassIds };
        var response = await _api.PutRawAsync("/api/classes/reorder", request);
        if (response.IsSuccessStatusCode)
        {
            return ApiResult.Success();
        }
        var message = await ExtractMessageAsync(response);
        return ApiResult.Fail(message);
    }

    /// <summary>
    /// IsSystem is true only for exactly 1; 0, 2 or any other value map to false.
    /// </summary>
    private static ClassInfo ToInfo(ClassDto d) => new()
    {
        ClassId = d.ClassId,
        AcademyCode = d.AcademyCode,
        Name = d.Name,
        ScheduleDays = d.ScheduleDays,
        IsSystem = d.IsSystem == 1,
        CreatedAt = d.CreatedAt,
        SortOrder = d.SortOrder
    };

    /// <summary>
    /// Same fallback chain as in the academy client: empty body, then a JSON Message, then the
    /// status code with the raw body. A body that is not JSON is caught and gives only the status
    /// code.
    /// </summary>
    private static async Task<string> ExtractMessageAsync(HttpResponseMessage resp)
    {
        try
        {
            var json = await resp.Content.ReadAsStringAsync();
            if (string.IsNullOrWhiteSpace(json))
            {
                return $"서버 오류 ({(int)resp.StatusCode})";
            }
            var dto = JsonSerializer.Deserialize<ErrorDto>(json, JsonOpts);
            if (!string.IsNullOrWhiteSpace(dto?.Message))
            {
                return dto.Message!;
            }
            return $"서버 오류 ({(int)resp.StatusCode}): {json}";
        }
        catch
        {
            return $"서버 오류 ({(int)resp.StatusCode})";
        }
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private class ClassDto
    {
        public int ClassId { get; set; }
        public string AcademyCode { get; set; } = "";
        public string Name { get; set; } = "";
        public string ScheduleDays { get; set; } = "";
        /// <summary>
        /// An integer on the wire; ToInfo turns it into the bool flag.
        /// </summary>
        public int IsSystem { get; set; }
        public string CreatedAt { get; set; } = "";
        public int SortOrder { get; set; }
    }

    private class LastScheduleDto
    {
        public string? ScheduleDays { get; set; }
    }

    private class CreateClassRequest
    {
        public string ScheduleDays { get; set; } = "";
    }

    private class UpdateClassRequest
    {
        public string Name { get; set; } = "";
        public string ScheduleDays { get; set; } = "";
    }

    private class StudentClassUpdateRequest
    {
        public int ClassId { get; set; }
    }

    private class ReorderClassesRequest
    {
        /// <summary>
        /// Defaults to an empty array, so a request built without IDs serializes [] instead of
        /// null.
        /// </summary>
        public int[] OrderedClassIds { get; set; } = Array.Empty<int>();
    }

    private class ErrorDto
    {
        public string? Message { get; set; }
    }
}
