namespace RenleVel.Core.Safety;

/// <summary>A safety operation that either recorded a step or explained why it did not.</summary>
public sealed record SafetyStepResult
{
    /// <summary>True when the step was recorded. False leaves the history untouched.</summary>
    public bool Succeeded { get; init; }

    /// <summary>The recorded step, or null on failure.</summary>
    public SafetyRecord? Record { get; init; }

    /// <summary>Why the step was not recorded, or null on success.</summary>
    public string? Error { get; init; }

    /// <summary>A successful result.</summary>
    public static SafetyStepResult Success(SafetyRecord record)
        => new() { Succeeded = true, Record = record };

    /// <summary>A failed result carrying the reason.</summary>
    public static SafetyStepResult Failure(string error)
        => new() { Succeeded = false, Error = error };
}
