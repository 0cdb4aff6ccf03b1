/*
 * Defines a fixed catalog of services that can be routed selectively, plus a lookup by id. Each
 * entry pairs the domain suffixes to route with a probe host. It may also carry a Russian-language
 * coverage note, IPv4 CIDR blocks and program paths. Most entries come from a helper that fills
 * the required fields; a with expression then sets any optional ones on a copy. The list is built
 * once, when the catalog type is first used, and Find scans it in list order.
 */
namespace MiroTia.UseCases.Presentation;

/// <summary>
/// A positional record: the constructor parameters become init-only properties. RoutingKind
/// defaults to Domain, and exactly one catalog entry uses another kind. Record equality compares
/// the list-typed properties by reference, so two entries whose lists hold the same strings are
/// still unequal unless they share the same list instances.
/// </summary>
public sealed record VpnRoutableService(
    string Id,
    string Name,
    IReadOnlyList<string> DomainSuffixes,
    string ProbeHost,
    string? CoverageNote = null,
    VpnServiceRoutingKind RoutingKind = VpnServiceRoutingKind.Domain)
{
    /// <summary>
    /// Network blocks as CIDR text, for example a /22 prefix leaves 32 − 22 = 10 host bits, so 2^10
    /// = 1024 addresses. The strings are stored as written and not parsed or checked here. The
    /// empty default means entries that never set this hold an empty list, not null. Exactly three
    /// catalog entries set it.
    /// </summary>
    public IReadOnlyList<string> AddressCidrs { get; init; } = [];

    /// <summary>
    /// Executable paths that still contain environment-variable tokens in percent form; nothing
    /// here expands them, so they stay exactly as written. The empty default means entries that
    /// never set this hold an empty list, not null. Exactly one catalog entry sets it, with two
    /// paths.
    /// </summary>
    public IReadOnlyList<string> VpnOnlyPrograms { get; init; } = [];
}

/// <summary>
/// Static and read-only: the list is built once by the property initializer and nothing in the
/// class adds, removes or replaces entries afterwards.
/// </summary>
public static class VpnServiceCatalog
{
    /// <summary>
    /// Compares ids ordinally while ignoring case, so an id that differs from a stored one only in
    /// letter case still matches. Returns the first match, or null when none matches. A null id
    /// matches no entry here and so yields null. Every id in the list is unique, so first-match
    /// order never hides another entry.
    /// </summary>
    public static VpnRoutableService? Find(string id) =>
        Services.FirstOrDefault(service => string.Equals(service.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds a Domain-kind entry. The third string is the probe host, and every string after it
    /// becomes a suffix, wrapped with Array.AsReadOnly so the list cannot be changed through the
    /// returned collection. CoverageNote stays null and both list properties stay empty until a
    /// with expression sets them. In every call below, the probe host equals one of that call's own
    /// suffixes or is a subdomain of one, for example a www-prefixed host under its bare domain
    /// suffix.
    /// </summary>
    private static VpnRoutableService Service(
        string id,
        string name,
        string probeHost,
        params string[] suffixes) =>
        new(id, name, Array.AsReadOnly(suffixes), probeHost);

    /// <summary>
    /// A collection expression builds the 30 entries once, at type initialisation; all ids are
    /// lowercase and unique. Entries needing optional data are copied with a with expression, which
    /// keeps the helper's values and replaces only the named properties. Suffixes overlap across
    /// entries: three share the same three suffixes, others share one or two, and the catalog
    /// leaves every overlap as it is. One entry calls the constructor directly. It has no suffixes,
    /// passes null to ProbeHost through the null-forgiving operator, gives its note positionally
    /// after that named argument, and sets UdpEndpoint routing.
    /// </summary>
    public static IReadOnlyList<VpnRoutableService> Services { get; } =
    [
        Service(
            "youtube",
            "YouTube",
            "youtube.com",
            "youtube.com",
            "youtu.be",
            "youtube-nocookie.com",
            "googlevideo.com",
            "ytimg.com",
            "youtubei.googleapis.com",
            "youtube.googleapis.com",
            "youtubeembeddedplayer.googleapis.com"),
        Service(
            "openai",
            "OpenAI",
            "chatgpt.com",
            "openai.com",
            "chatgpt.com",
            "oaistatic.com",
            "oaiusercontent.com",
            "oaistatsig.com",
            "cdn.openaimerge.com",
            "chat.com") with
        {
            CoverageNote = "Домены ChatGPT и OpenAI API. Голосовой трафик к прямым IP и внешние сервисы входа могут использовать обычное подключение."
        },
        Service(
            "netflix",
            "Netflix",
            "www.netflix.com",
            "netflix.com",
            "netflix.net",
            "nflxext.com",
            "nflximg.com",
            "nflximg.net",
            "nflxso.net",
            "nflxvideo.net"),
        Service(
            "discord",
            "Discord",
            "discord.com",
            "discord.com",
            "discord.gg",
            "discordapp.com",
            "discordapp.net",
            "discord.media",
            "discordcdn.com"),
        Service(
            "appletv",
            "Apple TV",
            "tv.apple.com",
            "tv.apple.com",
            "uts-api.itunes.apple.com",
            "play-edge.itunes.apple.com") with
        {
            CoverageNote = "Домены сайта и API Apple TV. Полнота маршрута воспроизведения ещё не подтверждена; общие сервисы Apple и сторонние CDN могут использовать обычное подключение."
        },
        Service(
            "telegram",
            "Telegram",
            "web.telegram.org",
            "telegram.org",
            "web.telegram.org",
            "t.me",
            "telegram.me") with
        {
            AddressCidrs = Array.AsReadOnly(
            [
                "91.108.56.0/22",
                "91.108.4.0/22",
                "91.108.8.0/22",
                "91.108.16.0/22",
                "91.108.12.0/22",
                "149.154.160.0/20",
                "91.105.192.0/23",
                "91.108.20.0/22",
                "185.76.151.0/24"
            ]),
            CoverageNote = "Telegram Web и Telegram Desktop направляются через выбранный маршрут одним переключателем: веб-версия — по доменам, приложение — по опубликованным IPv4-сетям Telegram. IPv6 в текущем туннеле не охвачен."
        },
        Service(
            "claudecode",
            "Claude Code",
            "api.anthropic.com",
            "anthropic.com",
            "claude.ai") with
        {
            CoverageNote = "API и вход Claude Code по доменам Anthropic и Claude. Общий sentry.io, пользовательские шлюзы, Bedrock/Vertex и прямые IP не охватываются; другие приложения к тем же доменам тоже пойдут этим маршрутом."
        },
        Service(
            "mywallet",
            "MyWallet (MyTonWallet)",
            "mywallet.io",
            "mywallet.io",
            "mytonwallet.io",
            "mytonwallet.org",
            "mytonwallet.app",
            "tonapi.io",
            "toncenter.com",
            "walletconnect.com",
            "walletconnect.org",
            "ipfs.io") with
        {
            VpnOnlyPrograms = Array.AsReadOnly(
            [
                @"%LOCALAPPDATA%\Programs\My Wallet\My Wallet.exe",
                @"%ProgramFiles%\My Wallet\My Wallet.exe"
            ]),
            CoverageNote = "Сайт MyWallet (MyTonWallet) и приложение для Windows работают только через VPN. Приложению «My Wallet» брандмауэр Windows закрывает прямой интернет: обращения к серверам вне списка не проходят, но и ваш IP не раскрывают. Пока правило включено, без подключения к Torterel VPN кошелёк работать не будет."
        },
        Service(
            "kraken",
            "Kraken",
            "www.kraken.com",
            "kraken.com") with
        {
            CoverageNote = "Сайт Kraken, вход, Kraken Pro и API — все поддомены kraken.com. Пока VPN выключен, сайт открывается напрямую."
        },
        Service(
            "animego",
            "AnimeGo",
            "animego.me",
            "animego.me",
            "animego.org",
            "animego.one",
            "animego.online",
            "aniboom.one") with
        {
            CoverageNote = "Сайт AnimeGo с зеркалами animego.me/.org/.one/.online и его плеер AniBoom (aniboom.one). Плееры сторонних сервисов на сайте могут идти напрямую."
        },
        new VpnRoutableService(
            "kcdmp",
            "KCD:MP",
            [],
            ProbeHost: null!,
            "Мультиплеерный мод Kingdom Come: Deliverance II. Публичные серверы обновляются автоматически; приватные адреса можно добавить вручную. Через VPN пойдут UDP-подключения только к этим серверам.",
            VpnServiceRoutingKind.UdpEndpoint),
        Service(
            "valorant",
            "VALORANT · Riot Games",
            "playvalorant.com",
            "playvalorant.com",
            "valorant.com",
            "riotgames.com",
            "riotcdn.net") with
        {
            CoverageNote = "Маршрутизируются домены VALORANT и Riot Games для любого приложения. Игровые UDP-сессии используют динамически назначаемые anycast IP; доменное правило их не охватывает."
        },
        Service(
            "chesscom",
            "Chess.com",
            "www.chess.com",
            "chess.com",
            "chesscomfiles.com") with
        {
            CoverageNote = "Через VPN идут сайт и приложение Chess.com: партии, чат и картинки фигур и досок (chesscomfiles.com)."
        },
        Service(
            "repo",
            "R.E.P.O.",
            "ns.photonengine.io",
            "photonengine.io",
            "photonengine.com",
            "exitgames.com") with
        {
            CoverageNote = "R.E.P.O. играет по сети через Photon: через VPN идут серверы Photon (photonengine.io, exitgames.com) — лобби, поиск и сами матчи. Steam и загрузка игры идут напрямую."
        },
        Service(
            "peak",
            "PEAK",
            "ns.photonengine.io",
            "photonengine.io",
            "photonengine.com",
            "exitgames.com") with
        {
            CoverageNote = "PEAK играет по сети через Photon: через VPN идут серверы Photon (photonengine.io, exitgames.com) — лобби, матчи и голосовой чат. Те же серверы использует R.E.P.O. Steam идёт напрямую."
        },
        Service(
            "roblox",
            "Roblox",
            "www.roblox.com",
            "roblox.com",
            "rbxcdn.com",
            "rbx.com") with
        {
            AddressCidrs = Array.AsReadOnly(
            [
                "128.116.0.0/17",
                "103.140.28.0/23",
                "209.206.40.0/21",
                "141.193.3.0/24",
                "205.201.62.0/24",
                "8.42.96.0/24"
            ]),
            CoverageNote = "Через VPN идут сайт, вход и загрузки Roblox (roblox.com, rbxcdn.com) и игровые серверы — по IPv4-сетям Roblox (AS22697)."
        },
        Service(
            "vrchat",
            "VRChat",
            "api.vrchat.cloud",
            "vrchat.com",
            "vrchat.cloud",
            "photonengine.io",
            "photonengine.com",
            "exitgames.com") with
        {
            CoverageNote = "Через VPN идут API, вход и загрузка миров и аватаров VRChat (vrchat.com, vrchat.cloud) и его сетевые серверы Photon."
        },
        Service(
            "blizzard",
            "Blizzard · Battle.net",
            "us.battle.net",
            "battle.net",
            "blizzard.com",
            "blz-contentstack.com") with
        {
            AddressCidrs = Array.AsReadOnly(
            [
                "5.42.160.0/19",
                "24.105.0.0/18",
                "37.244.0.0/18",
                "59.153.40.0/22",
                "64.224.0.0/21",
                "64.224.24.0/21",
                "64.227.216.0/21",
                "64.227.228.0/22",
                "64.227.232.0/21",
                "66.40.176.0/20",
                "103.4.114.0/23",
                "103.198.32.0/23",
                "110.45.208.0/24",
                "137.221.64.0/18",
                "150.116.9.0/24",
                "158.115.192.0/19",
                "185.60.112.0/22",
                "198.74.32.0/21",
                "198.74.40.0/23",
                "202.9.66.0/23"
            ]),
            CoverageNote = "Diablo IV, World of Warcraft, Overwatch и остальные игры Battle.net: через VPN идут вход, лаунчер и игровые серверы — по IPv4-сетям Blizzard (AS57976)."
        },
        Service(
            "marvelrivals",
            "Marvel Rivals",
            "www.marvelrivals.com",
            "marvelrivals.com",
            "neteasegames.com",
            "easebar.com") with
        {
            CoverageNote = "Через VPN идут сайт, вход и сервисы аккаунта NetEase (neteasegames.com, easebar.com). Адреса игровых серверов NetEase не опубликованы, их доменное правило может не охватить."
        },
        Service(
            "nte",
            "Neverness to Everness",
            "nte.neteasegames.com",
            "neteasegames.com",
            "easebar.com") with
        {
            CoverageNote = "Через VPN идут вход и сервисы аккаунта NetEase (neteasegames.com, easebar.com). Адреса игровых серверов не опубликованы, их доменное правило может не охватить."
        },
        Service(
            "battlefield",
            "Battlefield 6 · EA",
            "www.ea.com",
            "ea.com",
            "battlefield.com",
            "origin.com") with
        {
            CoverageNote = "Через VPN идут вход в аккаунт EA, EA app и онлайн-сервисы Battlefield (ea.com, battlefield.com). Игровые серверы, подключаемые по IP, не охвачены."
        },
        Service(
            "callofduty",
            "Call of Duty",
            "www.callofduty.com",
            "callofduty.com",
            "activision.com",
            "demonware.net") with
        {
            CoverageNote = "Через VPN идут вход Activision и онлайн-сервисы Call of Duty, включая Demonware (матчмейкинг и профили). Игровые серверы, подключаемые по IP, не охвачены."
        },
        Service(
            "brawlstars",
            "Brawl Stars",
            "game.brawlstarsgame.com",
            "brawlstarsgame.com",
            "supercell.com",
            "supercell.net") with
        {
            CoverageNote = "Supercell закрыла Brawl Stars для российских IP: через VPN идут игровые серверы и Supercell ID (brawlstarsgame.com, supercell.com)."
        },
        Service(
            "clashofclans",
            "Clash of Clans",
            "gamea.clashofclans.com",
            "clashofclans.com",
            "supercell.com",
            "supercell.net") with
        {
            CoverageNote = "Supercell закрыла Clash of Clans для российских IP: через VPN идут игровые серверы и Supercell ID (clashofclans.com, supercell.com)."
        },
        Service(
            "clashroyale",
            "Clash Royale",
            "game.clashroyaleapp.com",
            "clashroyaleapp.com",
            "supercell.com",
            "supercell.net") with
        {
            CoverageNote = "Supercell закрыла Clash Royale для российских IP: через VPN идут игровые серверы и Supercell ID (clashroyaleapp.com, supercell.com)."
        },
        Service(
            "apexlegends",
            "Apex Legends",
            "www.ea.com",
            "ea.com",
            "apexlegends.com") with
        {
            CoverageNote = "Через VPN идут вход EA и онлайн-сервисы Apex Legends. Игровые серверы стоят в облаках и подключаются по IP — их правило может не охватить."
        },
        Service(
            "rainbowsix",
            "Rainbow Six Siege X",
            "www.ubisoft.com",
            "ubisoft.com",
            "ubi.com",
            "ubisoftconnect.com",
            "uplay.com") with
        {
            CoverageNote = "Через VPN идут Ubisoft Connect, вход и матчмейкинг Rainbow Six Siege X. Игровые серверы, подключаемые по IP, не охвачены."
        },
        Service(
            "civilization",
            "Civilization · 2K",
            "www.2k.com",
            "2k.com",
            "2kcoretech.online",
            "take2games.com",
            "firaxis.com") with
        {
            CoverageNote = "2K не пускает российские IP в онлайн-сервисы: через VPN идут аккаунт 2K и онлайн-сервисы Civilization и других игр 2K."
        },
        Service(
            "gtaonline",
            "GTA Online",
            "www.rockstargames.com",
            "rockstargames.com") with
        {
            CoverageNote = "Через VPN идут Rockstar Games Launcher, Social Club и вход в GTA Online (rockstargames.com). Сессии с другими игроками, подключаемые по IP, не охвачены."
        },
        Service(
            "robrun",
            "ROB RUN",
            "analytics.rob-run.kefir.games",
            "kefir.games",
            "kefirgames.com") with
        {
            CoverageNote = "Через VPN идут вход и онлайн-сервисы ROB RUN от Kefir (rob-run.kefir.games, kefirgames.com). Сами матчи идут по UDP на IP-адреса игровых серверов — доменное правило может их не охватить."
        },
    ];
}
