/*
 * Contract for a diagnosis service: triggering a diagnosis from a scored module result with its
 * wrong items, listing pending diagnoses by academy or student, and acknowledgement by a teacher.
 */
using Odyssey.WebAPI.Models.Diagnosis;

namespace Odyssey.WebAPI.Services.Diagnosis;

public interface IDiagnosisService
{
    Task TriggerDiagnosisAsync(
        long resultId,
        string module,
        int studentId,
        int score,
        string? problemType,
        string? wrongPattern,
        List<WrongItemDto> wrongItems);

    Task<List<PendingDiagnosisDto>> GetPendingAsync(string academyCode);
    Task<List<PendingDiagnosisDto>> GetPendingByStudentAsync(int studentId);
    Task<bool> AcknowledgeAsync(long pendingId, int teacherId); // DIAG-09
}
