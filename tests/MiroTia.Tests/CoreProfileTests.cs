using MiroTia.Core.Connection;

namespace MiroTia.Tests;

public sealed class CoreProfileTests
{
    private static readonly string Key = Convert.ToBase64String(new byte[32]);
    private const string RealityKey = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA";
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest. The short-pin test cuts it to its first
    /// 32.
    /// </summary>
    private const string Pin = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private const string UserId = "6a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d";

    private static string WireGuardJson(string obfuscation) =>
        $$"""{"serverAddress":"127.0.0.1","serverPort":51820,"clientAddress":" 10.8.0.2/32 ","clientPrivateKey":"{{Key}}","serverPublicKey":"{{Key}}","displayName":" NL-02 "{{obfuscation}}}""";

    [Fact]
    public void WireGuardProfile_takes_plain_and_AmneziaWG_profiles()
    {
        var plain = WireGuardProfile.Parse(WireGuardJson(""));
        Assert.Equal(("127.0.0.1", 51820, "10.8.0.2/32", "NL-02"), (plain.ServerAddress, plain.ServerPort, plain.ClientAddress, plain.DisplayName));
        Assert.Null(plain.Obfuscation);
        // `ToString` must not reveal the key, so the profile can be logged.
        Assert.DoesNotContain(Key, plain.ToString());

        var obfuscated = WireGuardProfile.Parse(WireGuardJson(
            ""","obfuscation":{"jc":6,"jmin":42,"jmax":86,"s1":112,"s2":115,"h1":85101927,"h2":193418948,"h3":951263128,"h4":972277246}"""));
        Assert.Equal(VpnServerObfuscation.Nl02, obfuscated.Obfuscation);
    }

    [Fact]
    public void WireGuardProfile_refuses_unreadable_bad_and_invalid_obfuscation_profiles()
    {
        Assert.Throws<FormatException>(() => WireGuardProfile.Parse("{not json"));
        // A host name in place of an IP address is refused.
        Assert.Throws<FormatException>(() => WireGuardProfile.Parse(WireGuardJson("").Replace("127.0.0.1", "vpn.example.invalid")));
        Assert.Throws<FormatException>(() => WireGuardProfile.Parse(WireGuardJson(
            ""","obfuscation":{"jc":6,"jmin":42,"jmax":86,"s1":100,"s2":156,"h1":5,"h2":6,"h3":7,"h4":8}""")));
    }

    [Fact]
    public void VlessProfile_takes_a_Reality_link_and_refuses_plain_TLS()
    {
        var profile = VlessProfile.Parse($"vless://{UserId}@127.0.0.1:443?security=reality&type=tcp&flow=xtls-rprx-vision&sni=www.example.com&pbk={RealityKey}&sid=AB12");

        // The short id "AB12" comes back lower-cased as "ab12". With no fingerprint in the link,
        // it defaults to "chrome".
        Assert.Equal((Guid.Parse(UserId), "127.0.0.1", 443, "ab12", "chrome"), (profile.UserId, profile.Server, profile.Port, profile.ShortId, profile.Fingerprint));
        // `security=tls` is refused: only Reality links are taken.
        Assert.Throws<FormatException>(() => VlessProfile.Parse($"vless://{UserId}@127.0.0.1:443?security=tls&sni=www.example.com&pbk={RealityKey}"));
    }

    [Fact]
    public void VlessRealityProfile_takes_an_IP_server_and_refuses_a_domain()
    {
        // The fragment is URL-decoded into the display name: "NL%2002" becomes "NL 02".
        const string query = $"?security=reality&type=tcp&flow=xtls-rprx-vision&sni=www.example.com&pbk={RealityKey}&sid=ab12#NL%2002";
        var profile = VlessRealityProfile.Parse($"vless://{UserId}@127.0.0.1:443{query}");

        Assert.Equal(("127.0.0.1", "www.example.com", "ab12", "NL 02"), (profile.Server, profile.ServerName, profile.ShortId, profile.DisplayName));
        // A 16-character short id is accepted as given.
        Assert.Equal("0123456789abcdef", VlessRealityProfile.Parse($"vless://{UserId}@127.0.0.1:443{query.Replace("sid=ab12", "sid=0123456789abcdef")}").ShortId);
        Assert.Throws<FormatException>(() => VlessRealityProfile.Parse($"vless://{UserId}@vpn.example.invalid:443{query}"));
    }

    [Fact]
    public void Hysteria2Profile_takes_a_pinned_link_and_refuses_a_short_pin()
    {
        // The upper-case pin is stored lower-case. Without a fragment, `DisplayName` is null.
        var profile = Hysteria2Profile.Parse($"hysteria2://secret@127.0.0.1:8443?sni=www.example.com&pinSHA256={Pin.ToUpperInvariant()}");

        Assert.Equal(("secret", "127.0.0.1", 8443, "www.example.com", Pin, (string?)null),
            (profile.Authentication, profile.Server, profile.Port, profile.ServerName, profile.CertificatePinSha256, profile.DisplayName));
        // A pin of only 32 hex characters is refused.
        Assert.Throws<FormatException>(() => Hysteria2Profile.Parse($"hysteria2://secret@127.0.0.1:8443?pinSHA256={Pin[..32]}"));
    }

    [Fact]
    public void AmneziaWgObfuscation_validates_the_set_and_writes_interface_lines()
    {
        var nl02 = VpnServerObfuscation.Nl02;

        Assert.True(nl02.IsValid());
        // Giving `H4` the same value as `H1` makes the set invalid.
        Assert.False((nl02 with { H4 = nl02.H1 }).IsValid());
        // One line per field in the fixed order Jc through H4, each ending in CRLF.
        Assert.Equal(
            "Jc = 6\r\nJmin = 42\r\nJmax = 86\r\nS1 = 112\r\nS2 = 115\r\nH1 = 85101927\r\nH2 = 193418948\r\nH3 = 951263128\r\nH4 = 972277246\r\n",
            nl02.ToInterfaceLines());
    }
}
