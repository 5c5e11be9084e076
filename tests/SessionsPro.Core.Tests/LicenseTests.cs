/*
 * Exercises the licensing layer from the test side: LicenseState's local evaluation clock and
 * stored token, RetrySchedule's backoff, LicenseVerifier's signature and refresh checks, and
 * LicenseClient's HTTP calls against a loopback HttpListener. State and pending-purchase tests
 * each work in a fresh temporary directory that Dispose deletes, and they move the evaluation
 * clock by overwriting evaluation.json directly. Client tests start the listener in the
 * constructor and point SESSIONSPRO_LICENSE_SERVER at it. Each client test starts Answer before
 * its call and awaits it afterwards, so the canned response and the captured request pair up.
 * Tokens.Forged builds well-formed tokens signed with a throwaway Ed25519 key.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using static SessionsPro.Core.LicenseClient;

namespace SessionsPro.Core.Tests;

public sealed class LicenseStateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with its own empty directory.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("license-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes the start in round-trip "O" format, bypassing LicenseState so a test can move the
    /// clock back without waiting; with $$ the JSON braces stay literal and only doubled braces
    /// interpolate.
    /// </summary>
    void WriteStart(DateTimeOffset start) =>
        File.WriteAllText(Path.Combine(_dir, "evaluation.json"), $$"""{"start":"{{start:O}}"}""");

    [Fact]
    public void PreviewRunsOneHourFromItsStart()
    {
        var state = new LicenseState(_dir);
        // With no evaluation started and no stored license, the device is NotStarted rather than
        // Evaluating or Expired.
        Assert.IsType<Access.NotStarted>(state.Access("pc"));

        state.StartEvaluationIfNeeded();
        var start = state.EvaluationStart();
        // Right after starting, Remaining must fall between 59 minutes and one hour, which leaves
        // slack for a slow test run.
        Assert.InRange(Assert.IsType<Access.Evaluating>(state.Access("pc")).Remaining, TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));
        // A second call must not move the recorded start.
        state.StartEvaluationIfNeeded();
        Assert.Equal(start, state.EvaluationStart());

        // Backdating the start by 50 minutes leaves about 10 minutes; the 9–10 range allows for
        // time passing between the write and the check.
        WriteStart(DateTimeOffset.UtcNow.AddMinutes(-50));
        Assert.InRange(Assert.IsType<Access.Evaluating>(state.Access("pc")).Remaining, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));

        WriteStart(DateTimeOffset.UtcNow.AddHours(-1));
        // At exactly one hour old the evaluation is Expired, and a new LicenseState over the same
        // directory reaches that answer from the file alone.
        Assert.IsType<Access.Expired>(new LicenseState(_dir).Access("pc"));

        // A stored token that isn't the maker's doesn't license the PC.
        state.Write(new("KEY-12345", Tokens.Forged("pc")));
        Assert.IsType<Access.Expired>(state.Access("pc"));
    }

    [Fact]
    public void ServerStartOnlyShortensThePreview()
    {
        var state = new LicenseState(_dir);
        state.StartEvaluationIfNeeded();
        var local = state.EvaluationStart()!.Value;

        // A server start 30 minutes later than the local one is ignored, so it can never lengthen
        // the evaluation.
        state.AdoptEarlierEvaluationStart(local.AddMinutes(30));
        Assert.Equal(local, state.EvaluationStart());

        // A start 30 minutes earlier replaces the local one and shortens the time left.
        state.AdoptEarlierEvaluationStart(local.AddMinutes(-30));
        Assert.Equal(local.AddMinutes(-30), state.EvaluationStart());
    }

    [Fact]
    public void ReplaceIfUnchangedLeavesANewerLicenseAlone()
    {
        var state = new LicenseState(_dir);
        var old = new LicenseState.Stored("KEY", "old");
        // A copy of old that differs only in Token.
        var newer = old with { Token = "newer" };
        state.Write(newer);

        // Works like compare-and-swap: with an outdated expected value it returns false and leaves
        // the newer license stored.
        Assert.False(state.ReplaceIfUnchanged(old, null));
        Assert.Equal(newer, state.Read());

        // When the expected value matches, replacing with null removes the stored license.
        Assert.True(state.ReplaceIfUnchanged(newer, null));
        Assert.Null(state.Read());
    }

    [Fact]
    public void PendingPurchasesSurviveARestart()
    {
        // Each step below uses a fresh PendingCheckout, so the round trip has to go through the
        // files in the directory.
        var saved = new PendingCheckout.State("ref-1", DateTimeOffset.UtcNow, "KEY");
        Assert.True(new PendingCheckout(_dir).Save(saved));
        Assert.Equal(saved, new PendingCheckout(_dir).Load());
        Assert.True(new PendingCheckout(_dir).Save(null));
        Assert.Null(new PendingCheckout(_dir).Load());
        // Saving into a directory that doesn't exist reports false instead of throwing.
        Assert.False(new PendingCheckout(Path.Combine(_dir, "gone")).Save(saved));

        // PendingDevicePack returns no success flag; Save, Load and Clear are checked through
        // separate instances.
        new PendingDevicePack(_dir).Save("KEY");
        Assert.Equal("KEY", new PendingDevicePack(_dir).Load());
        new PendingDevicePack(_dir).Clear();
        Assert.Null(new PendingDevicePack(_dir).Load());
    }

}

public sealed class RetryScheduleTests
{
    [Fact]
    public void RetryDoublesUpToItsCapAndNotBeforeHolds()
    {
        var now = DateTimeOffset.UtcNow;
        // Base delay of 30 seconds, capped at 2 minutes.
        var retry = new RetrySchedule(TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2));
        // A new schedule with no failures is due at once.
        Assert.True(retry.IsDue(now));

        // Four failures give 30, 60, 120, 120 seconds: each delay doubles the last, and the 240
        // that would follow is capped at 120.
        Assert.Equal([30, 60, 120, 120], Enumerable.Range(0, 4).Select(_ => retry.Failed(now).TotalSeconds));
        // The last failure at now put the next attempt 120 seconds out, so 119 seconds is not due
        // and 120 is.
        Assert.False(retry.IsDue(now.AddSeconds(119)));
        Assert.True(retry.IsDue(now.AddSeconds(120)));

        // NotBefore sets an absolute earliest time, here 12 hours away, regardless of the backoff.
        retry.NotBefore(now.AddHours(12));
        Assert.False(retry.IsDue(now.AddHours(12).AddSeconds(-1)));
        Assert.True(retry.IsDue(now.AddHours(12)));
        // After NotBefore the next failure returns the 30-second base instead of the capped 120,
        // so NotBefore also restarts the doubling.
        Assert.Equal(TimeSpan.FromSeconds(30), retry.Failed(now));

        // Reset clears both the failure count and any pending wait.
        retry.Reset();
        Assert.True(retry.IsDue(now));
        Assert.Equal(0, retry.Failures);
    }
}

public sealed class LicenseVerifierTests
{
    [Fact]
    public void ATokenSignedWithAnotherKeyDoesNotVerify()
    {
        var token = Tokens.Forged("pc");
        // Both checks reject the foreign signature, so skipping the expiry check never skips the
        // signature check.
        Assert.Null(LicenseVerifier.Verify(token, "pc"));
        Assert.Null(LicenseVerifier.VerifyIgnoringExpiry(token, "pc"));
    }

    /// <summary>
    /// Each malformed shape must come back as null rather than as an exception.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("no-dot")]
    [InlineData("a.b.c")]
    [InlineData("!!!.???")]
    [InlineData("e30.AAAA")]
    public void AGarbledTokenDoesNotVerify(string token) => Assert.Null(LicenseVerifier.VerifyIgnoringExpiry(token, "pc"));

    /// <summary>
    /// Refresh is due once more than half the span from issue to expiry has passed: 10 of 40 days
    /// is not, 20 of 30 days is, and an already expired token is too.
    /// </summary>
    [Theory]
    [InlineData(10, 30, false)]
    [InlineData(20, 10, true)]
    [InlineData(40, -10, true)]
    public void ATokenNeedsRefreshPastHalfItsLifetime(int issuedDaysAgo, int expiresInDays, bool needs)
    {
        var now = DateTimeOffset.UtcNow;
        var payload = new LicensePayload("12345", "pc", now.AddDays(-issuedDaysAgo).ToUnixTimeSeconds(), now.AddDays(expiresInDays).ToUnixTimeSeconds());
        Assert.Equal(needs, LicenseVerifier.NeedsRefresh(payload, now));
    }
}

/// <summary>All tests that point SESSIONSPRO_LICENSE_SERVER somewhere, so none runs alongside another.</summary>
public sealed class LicenseClientTests : IDisposable
{
    /// <summary>
    /// One listener per test instance, bound to a loopback port chosen in the constructor.
    /// </summary>
    readonly HttpListener _server = new();

    public LicenseClientTests()
    {
        // HttpListener prefixes must end with a slash.
        var address = $"http://127.0.0.1:{FreePort()}/";
        _server.Prefixes.Add(address);
        _server.Start();
        // Set after Start, so any client the test creates targets this listener.
        Environment.SetEnvironmentVariable("SESSIONSPRO_LICENSE_SERVER", address);
    }

    public void Dispose() => _server.Close();

    static int FreePort()
    {
        // Binding port 0 lets the OS pick a free port; the probe is stopped so the port can be
        // claimed by the caller.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Answers the next request with the status and body; returns the request's path and body.</summary>
    async Task<string> Answer(int status, string body)
    {
        var context = await _server.GetContextAsync();
        // Path and raw body joined by a space, the form the tests compare against.
        var request = context.Request.Url!.AbsolutePath + " " + await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.StatusCode = status;
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
        // Closing the response sends it to the waiting client.
        context.Response.Close();
        return request;
    }

    [Fact]
    public async Task ActivationSendsTheDeviceAndReturnsTheToken()
    {
        // Started before the call and awaited after it, so the server side runs alongside the
        // client request.
        var answer = Answer(200, """{"token":"t.s"}""");
        var activation = await new LicenseClient().ActivateAsync("KEY", "pc", "Desk", "1.2.3");
        Assert.Equal("t.s", activation.Token);
        // Fixes both the endpoint path and the exact field names and order of the request body.
        Assert.Equal("""/activate {"key":"KEY","deviceId":"pc","deviceName":"Desk","appVersion":"1.2.3"}""", await answer);
    }

    [Fact]
    public async Task AnUnpaidClaimIsNull()
    {
        var answer = Answer(200, """{"key":null}""");
        // A 200 answer whose key is null makes ClaimAsync return null rather than throw.
        Assert.Null(await new LicenseClient().ClaimAsync("ref-1"));
        // Awaiting ensures the request was served before the test ends.
        await answer;
    }

    /// <summary>
    /// Known error codes map to their own kinds and invalidate the license; an unknown code becomes
    /// Refused, while a 5xx, a non-JSON body or a 200 without a token is a Server failure that
    /// keeps the license.
    /// </summary>
    [Theory]
    [InlineData(404, """{"error":"key_not_found"}""", FailureKind.KeyNotFound, true)]
    [InlineData(403, """{"error":"key_revoked","message":"Refunded."}""", FailureKind.KeyRevoked, true)]
    [InlineData(410, """{"error":"device_deactivated"}""", FailureKind.DeviceDeactivated, true)]
    [InlineData(400, """{"error":"something_new"}""", FailureKind.Refused, false)]
    [InlineData(502, "<html>bad gateway</html>", FailureKind.Server, false)]
    [InlineData(200, "not json", FailureKind.Server, false)]
    [InlineData(200, """{"token":null}""", FailureKind.Server, false)]
    public async Task EachRefusalArrivesAsItsKind(int status, string body, FailureKind kind, bool invalidates)
    {
        var answer = Answer(status, body);
        var failure = await Assert.ThrowsAsync<Failure>(() => new LicenseClient().ValidateAsync("t.s"));
        await answer;
        Assert.Equal((kind, invalidates), (failure.Kind, failure.InvalidatesLicense));
        // Every failure carries a non-blank message, even when the body sent none.
        Assert.False(string.IsNullOrWhiteSpace(failure.Message));
    }

    [Fact]
    public async Task ADeviceLimitCarriesTheDevicesAndTheMaximum()
    {
        // A 409 lists the registered devices with the limit; lastSeen may be null.
        var answer = Answer(409, """{"error":"device_limit_reached","maxDevices":2,"devices":[{"deviceId":"a","name":"Desk","lastSeen":"2025-01-02T03:04:05Z"},{"deviceId":"b","name":"Laptop","lastSeen":null}]}""");
        var failure = await Assert.ThrowsAsync<Failure>(() => new LicenseClient().ActivateAsync("KEY", "pc", "New", "1.0.0"));
        await answer;
        Assert.Equal(FailureKind.DeviceLimitReached, failure.Kind);
        Assert.Equal(2, failure.MaxDevices);
        // The ISO timestamp parses to a UTC DateTimeOffset, and a null lastSeen stays null.
        Assert.Equal([new Device("a", "Desk", new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero)), new Device("b", "Laptop", null)], failure.Devices);
    }

    [Fact]
    public async Task AnUnreachableServerIsAFailure()
    {
        // A freshly probed port with no listener refuses the connection, and that must surface as
        // a Network failure.
        Environment.SetEnvironmentVariable("SESSIONSPRO_LICENSE_SERVER", $"http://127.0.0.1:{FreePort()}/");
        var failure = await Assert.ThrowsAsync<Failure>(() => new LicenseClient().EvaluationStartAsync("pc"));
        Assert.Equal(FailureKind.Network, failure.Kind);
    }
}

static class Tokens
{
    /// <summary>A well-formed token for the device, signed with a key the test makes rather than the maker's.</summary>
    public static string Forged(string deviceId)
    {
        var generator = new Ed25519KeyPairGenerator();
        // A new key pair on each call, so the signing key is never the one the verifier accepts.
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var now = DateTimeOffset.UtcNow;
        // Fields in LicensePayload's order: hint, deviceId, issuedAt and expiresAt in Unix
        // seconds, with a 30-day lifetime.
        var payload = Encoding.UTF8.GetBytes($$"""{"hint":"12345","deviceId":"{{deviceId}}","issuedAt":{{now.ToUnixTimeSeconds()}},"expiresAt":{{now.AddDays(30).ToUnixTimeSeconds()}}}""");
        var signer = new Ed25519Signer();
        signer.Init(true, (Ed25519PrivateKeyParameters)generator.GenerateKeyPair().Private);
        signer.BlockUpdate(payload, 0, payload.Length);
        // Two base64url parts joined by a dot: the payload, then the signature over those same
        // bytes.
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(signer.GenerateSignature());
    }
}
