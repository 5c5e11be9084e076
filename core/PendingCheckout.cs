namespace SessionsPro.Core;

/// <summary>
/// The browser checkout still awaited, kept on disk so a restart goes on polling it (and, once paid,
/// activating its key).
/// </summary>
public sealed class PendingCheckout(string stateDirectory)
{
    public sealed record State(string Reference, DateTimeOffset Since, string? PaidKey);

    readonly string _path = Path.Combine(stateDirectory, "pending-checkout.json");

    public State? Load() => LicenseJson.Read<State>(_path);

    /// <summary>Saves the checkout, or with null removes it; false when the disk refused.</summary>
    public bool Save(State? state) => LicenseJson.TrySave(_path, state);
}

/// <summary>The key whose device-pack purchase is still open, kept so a restart picks it up again.</summary>
public sealed class PendingDevicePack(string stateDirectory)
{
    readonly string _path = Path.Combine(stateDirectory, "pending-device-pack.json");

    public string? Load() => LicenseJson.Read<string>(_path);

    // Saving and clearing are best effort: a pack lost on disk only means the person retries after a
    // restart, which is no reason to fail the purchase under way.
    public void Save(string key) => LicenseJson.TrySave(_path, key);

    public void Clear() => LicenseJson.TrySave<string>(_path, null);
}
