namespace MiroTia.Core.Connection;

/// <summary>Ссылка на Hysteria2-сервер.</summary>
public sealed record Hysteria2Profile(
    string Authentication,
    string Server,
    int Port,
    string ServerName,
    string CertificatePinSha256,
    string? DisplayName)
{
    public const string NetherlandsProfileId = "vpn-nl-02.hysteria2";

    public static Hysteria2Profile Parse(string value)
    {
        // Null or blank input fails TryCreate. Uri knows no default port for this scheme, so a
        // link without an explicit port gets Port -1 and is rejected below.
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var url) ||
            !string.Equals(url.Scheme, "hysteria2", StringComparison.OrdinalIgnoreCase))
        {
            throw new FormatException("Профиль должен быть ссылкой hysteria2://.");
        }

        var authentication = Uri.UnescapeDataString(url.UserInfo);
        if (string.IsNullOrWhiteSpace(authentication) || authentication.Length > 4096)
        {
            throw new FormatException("В профиле отсутствуют данные аутентификации Hysteria2.");
        }
        if (string.IsNullOrWhiteSpace(url.Host) || url.Port is < 1 or > 65535)
        {
            throw new FormatException("В профиле отсутствует корректный сервер Hysteria2.");
        }

        var query = ParseQuery(url.Query);
        var serverName = Get(query, "sni");
        if (string.IsNullOrWhiteSpace(serverName))
        {
            // Without sni, the TLS name falls back to the punycode form of the link host.
            serverName = url.IdnHost;
        }
        // Colons are stripped, so a pin written as "AB:CD:..." passes as well as plain hex, and
        // the result is stored lowercased.
        var pin = Get(query, "pinSHA256").Replace(":", string.Empty, StringComparison.Ordinal);
        if (serverName.Length > 253 || Uri.CheckHostName(serverName) == UriHostNameType.Unknown)
        {
            throw new FormatException("В профиле указано некорректное имя TLS-сервера.");
        }
        if (pin.Length != 64 || !System.Text.RegularExpressions.Regex.IsMatch(pin, "^[0-9a-fA-F]{64}$"))
        {
            throw new FormatException("Нужен TLS pinSHA256 из 64 шестнадцатеричных символов.");
        }

        var displayName = Uri.UnescapeDataString(url.Fragment.TrimStart('#'));
        return new Hysteria2Profile(authentication, url.IdnHost, url.Port, serverName, pin.ToLowerInvariant(),
                                    string.IsNullOrWhiteSpace(displayName) ? null : displayName);
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            // A '+' becomes a space before unescaping, so a literal plus must be sent as %2B. A
            // part without '=' maps to an empty value, and a repeated key keeps its last value.
            var name = Uri.UnescapeDataString(pair[0].Replace('+', ' '));
            var value = pair.Length == 2 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : string.Empty;
            result[name] = value;
        }
        return result;
    }

    private static string Get(IReadOnlyDictionary<string, string> query, string name) =>
        query.TryGetValue(name, out var value) ? value : string.Empty;
}
