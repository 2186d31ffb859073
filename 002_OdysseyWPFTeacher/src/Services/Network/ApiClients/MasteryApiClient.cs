/*
 * Fetches a student's word mastery figures and reshapes the five named fields of the response into
 * a dictionary keyed by level 0 through 4.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Odyssey.WPF.Common.Services.Network;

namespace Odyssey.WPF.Teacher.Services.Network.ApiClients;

public class MasteryApiClient
{
    private readonly IApiService _api;

    public MasteryApiClient(IApiService api)
    {
        _api = api;
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private class WordMasteryDto
    {
        public int Mastery0 { get; set; }
        public int Mastery1 { get; set; }
        public int Mastery2 { get; set; }
        public int Mastery3 { get; set; }
        public int Mastery4 { get; set; }
    }

    /// <summary>
    /// The dictionary always holds exactly the keys 0–4. A JSON null body gives zeros for all five,
    /// and a missing field leaves that level at 0.
    /// </summary>
    public async Task<Dictionary<int, int>> GetWordMasteryAsync(int studentId)
    {
        var json = await _api.GetAsync($"/api/students/{studentId}/mastery/word");
        var dto = JsonSerializer.Deserialize<WordMasteryDto>(json, JsonOpts) ?? new WordMasteryDto();
        return new Dictionary<int, int>
        {
            { 0, dto.Mastery0 },
            { 1, dto.Mastery1 },
            { 2, dto.Mastery2 },
            { 3, dto.Mastery3 },
            { 4, dto.Mastery4 },
        };
    }
}
