namespace RenleVel.Core.Building;

/// <summary>
/// Helpers over <see cref="BuildStep"/>.
/// </summary>
internal static class BuildStepExtensions
{
    /// <summary>Success = exit code 0 and not timed out.</summary>
    public static bool IsSuccess(this BuildStep step)
        => step.ExitCode == 0 && !step.TimedOut;
}
