/*
 * Edits one academy's settings: name, daily word count, weekly class count and attention score
 * threshold. Values are requested once in the constructor without awaiting, so fields show empty
 * or zero until the response arrives. Saving sends the current values with the academy code from
 * AcademyContext, shows a success or failure message, then clears it after two seconds unless a
 * later save has started.
 */
using System;
using System.Threading.Tasks;
using Odyssey.WPF.Common.Models.Domain;
using Odyssey.WPF.Common.Services.App;
using Odyssey.WPF.Common.ViewModels.Base;
using Odyssey.WPF.Teacher.Services.Network.ApiClients;

namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Settings;

public class SettingsHomeViewModel : BaseViewModel
{
    private readonly AcademyApiClient _academyApi;

    private string _academyName = string.Empty;
    public string AcademyName { get => _academyName; set => SetProperty(ref _academyName, value); }

    private int _dailyWordCount;
    public int DailyWordCount { get => _dailyWordCount; set => SetProperty(ref _dailyWordCount, value); }

    private int _weeklyClassCount;
    public int WeeklyClassCount { get => _weeklyClassCount; set => SetProperty(ref _weeklyClassCount, value); }

    private int _attentionScoreThreshold;
    public int AttentionScoreThreshold { get => _attentionScoreThreshold; set => SetProperty(ref _attentionScoreThreshold, value); }

    private string _saveMessage = string.Empty;
    public string SaveMessage { get => _saveMessage; set => SetProperty(ref _saveMessage, value); }

    public RelayCommand SaveCommand { get; }

    private int _saveCount;

    private readonly AcademyContext _academyContext;

    public SettingsHomeViewModel(AcademyApiClient academyApi, AcademyContext academyContext)
    {
        _academyApi = academyApi;
        _academyContext = academyContext;
        SaveCommand = new RelayCommand(async () =>
        {
            // The object is built from the property values at click time, and a blank or
            // whitespace name is sent as the fixed default name.
            var info = new AcademyInfo
            {
                AcademyCode = _academyContext.Code,
                AcademyName = string.IsNullOrWhiteSpace(AcademyName) ? "기본 학원" : AcademyName,
                DailyWordCount = DailyWordCount,
                WeeklyClassCount = WeeklyClassCount,
                AttentionScoreThreshold = AttentionScoreThreshold
            };
            // For example, save 1 at 0 s and save 2 at 1 s make the counter 2; save 1's check at 2
            // s fails, and save 2 clears the message at 3 s.
            var save = ++_saveCount;
            var result = await _academyApi.UpdateSettingsAsync(info);
            if (result.IsSuccess)
                SaveMessage = "저장되었습니다.";
            else
                SaveMessage = "저장 실패: " + result.Message;
            // The message clears after two seconds; only the latest save's timer clears it, so a
            // second save inside that window keeps its message for its own two seconds.
            await Task.Delay(2000);
            if (save == _saveCount)
                SaveMessage = string.Empty;
        });
        // Started without awaiting, so construction returns before the settings are loaded.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var settings = await _academyApi.GetSettingsAsync();
        // With no settings returned, the fields are reset, and the threshold becomes 60 instead of
        // 0.
        if (settings == null) { AcademyName = string.Empty; DailyWordCount = 0; WeeklyClassCount = 0; AttentionScoreThreshold = 60; return; }
        AcademyName = settings.AcademyName;
        DailyWordCount = settings.DailyWordCount;
        WeeklyClassCount = settings.WeeklyClassCount;
        AttentionScoreThreshold = settings.AttentionScoreThreshold;
    }
}
