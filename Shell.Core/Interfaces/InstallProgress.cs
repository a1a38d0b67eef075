/*
 * Reports one install step, its percent complete and an optional message.
 */
namespace Shell.Core.Interfaces;

public record InstallProgress(
    string Step,
    int PercentComplete,
    string? Message = null
);
