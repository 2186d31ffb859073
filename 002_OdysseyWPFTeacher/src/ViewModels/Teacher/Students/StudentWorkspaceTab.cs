/*
 * Tabs of a student's workspace: overview, results, progress and settings.
 */
namespace Odyssey.WPF.Teacher.ViewModels.Teacher.Students;

public enum StudentWorkspaceTab
{
    Overview,
    Results,
    Progress,
    Settings,
}
