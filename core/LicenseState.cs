namespace SessionsPro.Core;

/// <summary>
/// This PC's license on disk: the stored key and token, and when the preview started. Both are
/// plain JSON files in the app's state folder.
/// </summary>
public sealed class LicenseState(string stateDirectory)
{
    /// <summary>The stored license: the key the person entered and the server's signed token for it.</summary>
    public sealed record Stored(string Key, string Token);

    sealed record Evaluation(DateTimeOffset Start);

    static readonly TimeSpan Preview = TimeSpan.FromHours(1);

    readonly string _licensePath = Path.Combine(stateDirectory, "license.json");
    readonly string _evaluationPath = Path.Combine(stateDirectory, "evaluation.json");

    /// <summary>Licensed only while the stored token verifies for this device; otherwise the preview decides.</summary>
    public Access Access(string deviceId)
    {
        if (Read() is { } stored && LicenseVerifier.Verify(stored.Token, deviceId) is { } payload)
            return new Access.Licensed(payload);
        if (EvaluationStart() is not { } start) return new Access.NotStarted();
        var remaining = start + Preview - DateTimeOffset.UtcNow;
        return remaining > TimeSpan.Zero ? new Access.Evaluating(remaining) : new Access.Expired();
    }

    public DateTimeOffset? EvaluationStart() => LicenseJson.Read<Evaluation>(_evaluationPath)?.Start;

    /// <summary>Starts the preview clock now, unless it has already started.</summary>
    public void StartEvaluationIfNeeded()
    {
        if (EvaluationStart() is null) LicenseJson.Write(_evaluationPath, new Evaluation(DateTimeOffset.UtcNow));
    }

    /// <summary>Takes the server's start when it is earlier, so a sync can shorten the preview but never extend it.</summary>
    public void AdoptEarlierEvaluationStart(DateTimeOffset serverStart)
    {
        if (EvaluationStart() is { } local && local <= serverStart) return;
        LicenseJson.Write(_evaluationPath, new Evaluation(serverStart));
    }

    public Stored? Read() => LicenseJson.Read<Stored>(_licensePath);

    public void Write(Stored stored) => LicenseJson.Write(_licensePath, stored);

    public void Remove() => File.Delete(_licensePath);

    /// <summary>
    /// Replaces (or, with null, removes) the stored license only while it is still the one the caller
    /// read, so an answer about an old token never overwrites a newer license.
    /// </summary>
    public bool ReplaceIfUnchanged(Stored expected, Stored? replacementOrNull)
    {
        if (Read() != expected) return false;
        if (replacementOrNull is null) Remove();
        else Write(replacementOrNull);
        return true;
    }
}
