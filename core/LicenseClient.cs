using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace SessionsPro.Core;

/// <summary>
/// Talks to the maker's license server: JSON POSTs, each answered with JSON, refusals as a non-2xx
/// status with a body {"error": code, "message": text, "devices": [...], "maxDevices": n}. Every
/// failure, the network's included, arrives as a <see cref="Failure"/>.
/// </summary>
public sealed class LicenseClient
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>The server's address — `SESSIONSPRO_LICENSE_SERVER` overrides it (testing).</summary>
    static Uri BaseAddress
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("SESSIONSPRO_LICENSE_SERVER");
            if (string.IsNullOrEmpty(env)) return new Uri("https://updates.example/api/license/");
            // Relative paths resolve under the base only when it ends in a slash.
            return new Uri(env.EndsWith('/') ? env : env + "/");
        }
    }

    public sealed record Activation(string Token);
    public sealed record Checkout(Uri Url);
    /// <summary>A computer the key is active on, as the device-limit list shows it.</summary>
    public sealed record Device(string DeviceId, string Name, DateTimeOffset? LastSeen);
    sealed record Claim(string? Key);
    sealed record EvaluationAnswer(DateTimeOffset Start);
    // Each field is optional: a refusal may carry only its code.
    sealed record Refusal(string? Error = null, string? Message = null, Device[]? Devices = null, int? MaxDevices = null);

    public enum FailureKind { KeyNotFound, KeyRevoked, DeviceDeactivated, DeviceLimitReached, Refused, Network, Server }

    /// <summary>Why a request failed, with a message fit to show the person.</summary>
    public sealed class Failure : Exception
    {
        internal Failure(FailureKind kind, string message, IReadOnlyList<Device>? devices = null, int? maxDevices = null)
            : base(message) => (Kind, Devices, MaxDevices) = (kind, devices ?? [], maxDevices);

        public FailureKind Kind { get; }
        /// <summary>The computers the key is active on, when the device limit was reached.</summary>
        public IReadOnlyList<Device> Devices { get; }
        public int? MaxDevices { get; }
        /// <summary>The license itself is gone, so a stored copy of it should go too.</summary>
        public bool InvalidatesLicense => Kind is FailureKind.KeyNotFound or FailureKind.KeyRevoked or FailureKind.DeviceDeactivated;
    }

    /// <summary>
    /// A new checkout reference. Whoever holds it can claim the key bought under it, so it is
    /// random and long enough that it can't be guessed.
    /// </summary>
    public static string NewCheckoutRef() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>The checkout page; <paramref name="reference"/> lets <see cref="ClaimAsync"/> find the payment.</summary>
    public Uri BuyUrl(string reference) => new(BaseAddress, "buy?reference=" + Uri.EscapeDataString(reference));

    /// <summary>The key bought under the reference, or null while it is unpaid.</summary>
    public async Task<string?> ClaimAsync(string reference) =>
        (await PostAsync<Claim>("claim", new { reference })).Key;

    public Task<Activation> ActivateAsync(string key, string deviceId, string deviceName, string appVersion) =>
        PostAsync<Activation>("activate", new { key, deviceId, deviceName, appVersion });

    public Task DeactivateAsync(string key, string deviceId) =>
        PostAsync<JsonElement>("deactivate", new { key, deviceId });

    /// <summary>A fresh token for the license the given one stands for.</summary>
    public async Task<string> ValidateAsync(string token) =>
        (await PostAsync<Activation>("validate", new { token })).Token;

    /// <summary>A checkout for more computers on the key.</summary>
    public async Task<Checkout> DevicePackCheckoutAsync(string key)
    {
        var checkout = await PostAsync<Checkout>("device-pack", new { key });
        // The address is handed to the shell, so only a web page passes.
        if (checkout.Url is not { IsAbsoluteUri: true, Scheme: "https" or "http" }) throw Unreadable();
        return checkout;
    }

    /// <summary>When the server first saw this device's preview start.</summary>
    public async Task<DateTimeOffset> EvaluationStartAsync(string deviceId) =>
        (await PostAsync<EvaluationAnswer>("evaluation", new { deviceId })).Start;

    static async Task<T> PostAsync<T>(string path, object request)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(new Uri(BaseAddress, path), request, LicenseJson.Options);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw Refused((int)response.StatusCode, body);
            return JsonSerializer.Deserialize<T>(body, LicenseJson.Options) ?? throw Unreadable();
        }
        catch (HttpRequestException) { throw new Failure(FailureKind.Network, "Couldn’t reach the license server. Check your internet connection and try again."); }
        catch (TaskCanceledException) { throw new Failure(FailureKind.Network, "The license server didn’t answer in time. Please try again."); }
        catch (JsonException) { throw Unreadable(); }
    }

    static Failure Unreadable() => new(FailureKind.Server, "The license server sent an answer this app couldn’t read. Please try again later.");

    static Failure Refused(int status, string body)
    {
        Refusal? refusal;
        try { refusal = JsonSerializer.Deserialize<Refusal>(body, LicenseJson.Options); }
        catch (JsonException) { refusal = null; }
        var kind = refusal?.Error switch
        {
            "key_not_found" => FailureKind.KeyNotFound,
            "key_revoked" => FailureKind.KeyRevoked,
            "device_deactivated" => FailureKind.DeviceDeactivated,
            "device_limit_reached" => FailureKind.DeviceLimitReached,
            // A 5xx without a known code is the server's trouble, and passes.
            _ => status >= 500 ? FailureKind.Server : FailureKind.Refused,
        };
        var message = kind switch
        {
            FailureKind.KeyNotFound => "This license key wasn’t found. Please check it and try again.",
            FailureKind.KeyRevoked => "This license key is no longer valid.",
            FailureKind.DeviceDeactivated => "This PC was removed from the license. Enter your key to activate it again.",
            FailureKind.DeviceLimitReached => "This license is already in use on its maximum number of computers.",
            FailureKind.Server => "The license server had a problem. Please try again later.",
            _ => "The license server refused the request.",
        };
        // The server's own wording is preferred: it can say more, such as how many computers the key allows.
        return new Failure(kind, string.IsNullOrWhiteSpace(refusal?.Message) ? message : refusal.Message, refusal?.Devices, refusal?.MaxDevices);
    }
}
