namespace SessionsPro.Core;

/// <summary>
/// A sessionsproforcodex: link, as opened from the purchase email or the checkout page:
/// <c>sessionsproforcodex://activate?key=KEY</c> or <c>sessionsproforcodex://computers-added</c>.
/// </summary>
public abstract record ActivationLink
{
    private const string Scheme = "sessionsproforcodex";

    /// <summary>Activate this PC with the key.</summary>
    public sealed record Activate(string Key) : ActivationLink;

    /// <summary>More computers were added to the license.</summary>
    public sealed record ComputersAdded : ActivationLink;

    /// <summary>The link's meaning, or null when it isn't one this app understands.</summary>
    public static ActivationLink? Parse(string link)
    {
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
            return null;

        // "sessionsproforcodex://activate" puts the action in the host, "sessionsproforcodex:activate"
        // in the path; both are accepted.
        var action = (uri.Host.Length > 0 ? uri.Host : uri.AbsolutePath).Trim('/').ToLowerInvariant();
        switch (action)
        {
            case "activate":
                var key = uri.Query.TrimStart('?').Split('&')
                    .Select(p => p.Split('=', 2))
                    .FirstOrDefault(p => p.Length == 2 && p[0].Equals("key", StringComparison.OrdinalIgnoreCase))?[1];
                key = key is null ? null : Uri.UnescapeDataString(key).Trim();
                return string.IsNullOrEmpty(key) ? null : new Activate(key);
            case "computers-added":
                return new ComputersAdded();
            default:
                return null;
        }
    }
}
