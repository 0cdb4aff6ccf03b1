namespace MiroTia.Core.Connection;

public sealed record VpnStatus(
    ConnectionState State,
    string? ServerName,
    TimeSpan? ConnectedFor,
    string Mode,
    string? Error = null);

public sealed record VpnStatistics(
    long BytesIn,
    long BytesOut,
    DateTimeOffset? ConnectedAt);

public sealed record VpnConfiguration(
    string ServerId,
    string DisplayName,
    Uri Endpoint,
    string Protocol,
    string ProfileReference);

public static class VpnServerObfuscation
{
    public const string Nl02Address = "203.0.113.42";
    public const int Nl02Port = 51820;

    public static AmneziaWgObfuscation Nl02 { get; } = new(
        Jc: 6,
        Jmin: 42,
        Jmax: 86,
        S1: 112,
        S2: 115,
        H1: 85101927u,
        H2: 193418948u,
        H3: 951263128u,
        H4: 972277246u);

    /// <summary>
    /// Both the address string and the port must match exactly; the address comparison is ordinal
    /// on text, so any other spelling of an address returns null.
    /// </summary>
    public static AmneziaWgObfuscation? ForEndpoint(string address, int port) =>
        address == Nl02Address && port == Nl02Port ? Nl02 : null;
}

public sealed record WireGuardProfile(
    string ServerAddress,
    int ServerPort,
    string ClientAddress,
    string ClientPrivateKey,
    string ServerPublicKey,
    string DisplayName)
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public AmneziaWgObfuscation? Obfuscation { get; init; }

    public override string ToString() =>
        $"WireGuardProfile {{ ServerAddress = {ServerAddress}, ServerPort = {ServerPort}, ClientAddress = {ClientAddress}, ClientPrivateKey = [REDACTED], ServerPublicKey = [REDACTED], DisplayName = {DisplayName}, Obfuscation = {(Obfuscation is null ? "none" : "AmneziaWG")} }}";

    /// <summary>
    /// The limit applies to the UTF-8 byte count, not to characters. For example, 3000 Cyrillic
    /// characters at 2 bytes each (6000 bytes) pass, while 5000 of them (10000 bytes) exceed 8192
    /// and throw.
    /// </summary>
    private const int MaximumProfileBytes = 8 * 1024;

    public static WireGuardProfile Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || System.Text.Encoding.UTF8.GetByteCount(value) > MaximumProfileBytes)
        {
            throw new System.FormatException("Профиль WireGuard пустой или превышает допустимый размер.");
        }

        WireGuardProfile? profile;
        try
        {
            // A JSON literal null deserializes to a null profile, which the validation below
            // rejects instead of returning it.
            profile = System.Text.Json.JsonSerializer.Deserialize<WireGuardProfile>(value, JsonOptions);
        }
        catch (System.Text.Json.JsonException)
        {
            throw new System.FormatException("Не удалось прочитать профиль WireGuard.");
        }

        if (profile is null
            || !System.Net.IPAddress.TryParse(profile.ServerAddress, out var serverAddress)
            || serverAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            || profile.ServerPort is < 1 or > 65535
            || !IsIpv4HostPrefix(profile.ClientAddress)
            || !IsWireGuardKey(profile.ClientPrivateKey)
            || !IsWireGuardKey(profile.ServerPublicKey)
            || string.IsNullOrWhiteSpace(profile.DisplayName)
            || profile.DisplayName.Length > 80
            || profile.Obfuscation is { } obfuscation && !obfuscation.IsValid())
        {
            throw new System.FormatException("Профиль WireGuard содержит некорректные параметры подключения.");
        }

        // ServerAddress becomes the parsed address's canonical text, and the other strings are
        // trimmed because the validators accepted surrounding whitespace.
        return profile with
        {
            ServerAddress = serverAddress.ToString(),
            ClientAddress = profile.ClientAddress.Trim(),
            ClientPrivateKey = profile.ClientPrivateKey.Trim(),
            ServerPublicKey = profile.ServerPublicKey.Trim(),
            DisplayName = profile.DisplayName.Trim()
        };
    }

    private static bool IsIpv4HostPrefix(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        var parts = value.Trim().Split('/', StringSplitOptions.TrimEntries);
        return parts.Length == 2
            && parts[1] == "32"
            && System.Net.IPAddress.TryParse(parts[0], out var ipAddress)
            && ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
    }

    private static bool IsWireGuardKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        try
        {
            // A valid key decodes to exactly 32 bytes; invalid Base64 throws FormatException,
            // which is caught and turned into false like any other wrong length.
            return System.Convert.FromBase64String(value.Trim()).Length == 32;
        }
        catch (System.FormatException)
        {
            return false;
        }
    }
}
