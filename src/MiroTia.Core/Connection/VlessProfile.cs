using System.Net;

namespace MiroTia.Core.Connection;

public sealed record VlessProfile(
    Guid UserId,
    string Server,
    int Port,
    string Flow,
    string ServerName,
    string PublicKey,
    string ShortId,
    string Fingerprint)
{
    public const string NetherlandsProfileId = "vpn-nl-02.vless";
    public const string ApiServerId = "vpn-nl-02-vless";

    public static VlessProfile Parse(string value)
    {
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var url) ||
            !string.Equals(url.Scheme, "vless", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("Профиль должен быть ссылкой vless://.");
        }

        if (!Guid.TryParse(Uri.UnescapeDataString(url.UserInfo), out var id) || id == Guid.Empty)
        {
            throw new FormatException("В профиле VLESS нет корректного идентификатора.");
        }

        // Only IPv4 literals and DNS names pass, so IPv6 hosts fail. A link without an explicit
        // port gets -1 and fails too.
        if ((url.HostNameType is not (UriHostNameType.IPv4 or UriHostNameType.Dns)) ||
            url.Port is < 1 or > 65535)
        {
            throw new FormatException("В профиле VLESS нет корректного сервера.");
        }

        // Unlike the other parsers here, this one leaves '+' as it is. A repeated key keeps its
        // last value, and a key without '=' maps to an empty string.
        var query = url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .GroupBy(pair => Uri.UnescapeDataString(pair[0]), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key,
                          group => Uri.UnescapeDataString(group.Last().ElementAtOrDefault(1) ?? string.Empty),
                          StringComparer.OrdinalIgnoreCase);
        // Values are trimmed and an absent key reads as empty, which the type, flow and sid checks
        // accept.
        string Get(string key) => query.TryGetValue(key, out var found) ? found.Trim() : string.Empty;

        if (!string.Equals(Get("security"), "reality", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("Поддерживается только VLESS с Reality.");
        }

        var transport = Get("type");
        if (transport is { Length: > 0 } && !string.Equals(transport, "tcp", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("Поддерживается только VLESS поверх TCP.");
        }

        var flow = Get("flow");
        if (flow.Length > 0 && flow != "xtls-rprx-vision")
        {
            throw new FormatException("Неизвестный режим VLESS.");
        }

        var serverName = Get("sni");
        if (Uri.CheckHostName(serverName) != UriHostNameType.Dns)
        {
            throw new FormatException("В профиле VLESS нет имени сайта для Reality.");
        }

        var publicKey = Get("pbk");
        // Forty-three URL-safe base64 characters is the unpadded length of 32 bytes.
        if (!System.Text.RegularExpressions.Regex.IsMatch(publicKey, "^[A-Za-z0-9_-]{43}$"))
        {
            throw new FormatException("В профиле VLESS нет корректного ключа Reality.");
        }

        var shortId = Get("sid");
        // Empty is allowed. Otherwise the value must be at most 16 hex digits in whole pairs, so
        // "a1b2" passes and "a1b" fails.
        if (!System.Text.RegularExpressions.Regex.IsMatch(shortId, "^[0-9a-fA-F]{0,16}$") ||
            shortId.Length % 2 != 0)
        {
            throw new FormatException("В профиле VLESS некорректный short ID.");
        }

        // An absent fp falls back to "chrome". Any value that is given must be lowercase.
        var fingerprint = Get("fp") is { Length: > 0 } fp ? fp : "chrome";
        if (!System.Text.RegularExpressions.Regex.IsMatch(fingerprint, "^[a-z0-9_]{1,24}$"))
        {
            throw new FormatException("В профиле VLESS некорректный отпечаток TLS.");
        }

        return new VlessProfile(id, url.Host, url.Port, flow, serverName, publicKey,
                                shortId.ToLowerInvariant(), fingerprint);
    }

    /// <summary>
    /// Null when Server is a DNS name rather than an IPv4 literal.
    /// </summary>
    public IPAddress? ServerAddress =>
        IPAddress.TryParse(Server, out var address) ? address : null;
}
