namespace SessionsPro.Core;

/// <summary>Where this PC stands: before the preview, in it, past it, or licensed.</summary>
public abstract record Access
{
    /// <summary>No one has signed in yet, so the preview clock hasn't started.</summary>
    public sealed record NotStarted : Access;
    public sealed record Evaluating(TimeSpan Remaining) : Access;
    public sealed record Licensed(LicensePayload Payload) : Access;
    public sealed record Expired : Access;
}
