namespace MiroTia.Core.Connection;

/// <summary>Профиль VLESS/Reality с сервером, заданным IP-адресом.</summary>
public sealed record VlessRealityProfile(
    Guid UserId,
    string Server,
    int Port,
    string ServerName,
    string PublicKey,
    string ShortId,
    string Flow,
    string? DisplayName)
{
    public static VlessRealityProfile Parse(string value)
    {
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var url) ||
            !string.Equals(url.Scheme, "vless", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("Профиль должен быть ссылкой vless://.");
        }

        if (!Guid.TryParse(Uri.UnescapeDataString(url.UserInfo), out var userId))
        {
            throw new FormatException("В профиле отсутствует корректный идентификатор VLESS.");
        }

        var query = ParseQuery(url.Query);
        var security = Get(query, "security");
        var transport = Get(query, "type");
        var flow = Get(query, "flow");
        var serverName = Get(query, "sni");
        var publicKey = Get(query, "pbk");
        var shortId = Get(query, "sid");

        // These three checks run before the host check, so a link that breaks several rules
        // reports the earliest one.
        if (!string.Equals(security, "reality", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("Поддерживаются профили VLESS с REALITY.");
        }
        if (!string.Equals(transport, "tcp", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("Поддерживается только транспорт TCP.");
        }
        // Flow is required and compared case-sensitively, so an empty flow fails.
        if (!string.Equals(flow, "xtls-rprx-vision", StringComparison.Ordinal))
        {
            throw new FormatException("Профиль должен использовать XTLS Vision.");
        }
        // A DNS host fails here even when it is a valid name. A link without an explicit port gets
        // -1 and fails too.
        if (string.IsNullOrWhiteSpace(url.Host) || url.Port is < 1 or > 65535 ||
            !System.Net.IPAddress.TryParse(url.Host, out _))
        {
            throw new FormatException("Укажите сервер в профиле как IP-адрес (без доменного имени).");
        }
        // Only the length is checked. The name is not validated as a hostname.
        if (string.IsNullOrWhiteSpace(serverName) || serverName.Length > 253)
        {
            throw new FormatException("В профиле отсутствует корректное имя TLS-сервера.");
        }
        // The key must be 32 to 64 characters from the URL-safe alphabet. '=' padding and a
        // standard '/' both fail.
        if (publicKey.Length is < 32 or > 64 || !HasUrlSafeBase64Chars(publicKey))
        {
            throw new FormatException("В профиле отсутствует корректный публичный ключ REALITY.");
        }
        // Empty is allowed. An odd count such as "abc" passes, and the case given is kept.
        if (shortId.Length > 16 || (shortId.Length > 0 && !HasHexChars(shortId)))
        {
            throw new FormatException("В профиле указан некорректный short ID.");
        }

        var displayName = Uri.UnescapeDataString(url.Fragment.TrimStart('#'));
        return new VlessRealityProfile(
            userId,
            url.IdnHost,
            url.Port,
            serverName,
            publicKey,
            shortId,
            flow,
            string.IsNullOrWhiteSpace(displayName) ? null : displayName);
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            var name = Uri.UnescapeDataString(pair[0].Replace('+', ' '));
            // Same rules as Hysteria2Profile: '+' becomes a space, a part without '=' gets an
            // empty value, and the last duplicate wins.
            var value = pair.Length == 2 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : string.Empty;
            result[name] = value;
        }
        return result;
    }

    private static string Get(IReadOnlyDictionary<string, string> query, string name) =>
        query.TryGetValue(name, out var value) ? value : string.Empty;

    /// <summary>
    /// Only ASCII letters, digits, '-' and '_' pass. An empty string returns true, which the length
    /// check in Parse already rules out.
    /// </summary>
    private static bool HasUrlSafeBase64Chars(string value)
    {
        foreach (var item in value)
        {
            var ok = item is >= 'a' and <= 'z' ||
                     item is >= 'A' and <= 'Z' ||
                     item is >= '0' and <= '9' ||
                     item is '-' or '_';
            if (!ok)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns true for an empty string. Parse calls it only for a non-empty short ID.
    /// </summary>
    private static bool HasHexChars(string value)
    {
        foreach (var item in value)
        {
            var ok = item is >= '0' and <= '9' ||
                     item is >= 'a' and <= 'f' ||
                     item is >= 'A' and <= 'F';
            if (!ok)
            {
                return false;
            }
        }
        return true;
    }
}
