// Stand-in for the product's servers: the Torterel account API (api/v1/*), the update feed
// and the speed-test download, held in memory and bound to 127.0.0.1 only.
using System.Security.Cryptography;
using System.Text.Json;
using MiroTia.Accounts;

namespace TorterelBackend;

public static class TorterelBackendApp
{
    public const string DefaultUrl = "http://127.0.0.1:5080";
    private const long MaxSpeedTestBytes = 1L << 30;
    private const string AgentHeader = "X-Cymetor-WireGuard-Agent";

    public static async Task Main(string[] args) => await Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        string urls = builder.Configuration["urls"] ?? DefaultUrl;
        foreach (string url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Host != "127.0.0.1")
                throw new InvalidOperationException($"The stand-in binds 127.0.0.1 only, not '{url}'.");
        }
        builder.WebHost.UseUrls(urls);
        builder.Services.AddSingleton<BackendState>();

        WebApplication app = builder.Build();
        BackendState state = app.Services.GetRequiredService<BackendState>();
        string? releasesFolder = app.Configuration["Backend:ReleasesFolder"];

        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (BackendException ex) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = ex.StatusCode;
                await context.Response.WriteAsJsonAsync(new { error = ex.Message });
            }
        });

        Account Caller(HttpContext context) => state.Authenticate(context.Request.Headers.Authorization);
        RouteGroupBuilder api = app.MapGroup("api/v1");

        // Accounts
        api.MapPost("auth/register", (AccountCredentials credentials) => state.Register(credentials));
        api.MapPost("auth/login", (AccountCredentials credentials) => state.Login(credentials));
        api.MapGet("auth/me", (HttpContext context) => state.Profile(Caller(context)));
        api.MapPost("auth/logout", (HttpContext context) =>
        {
            Caller(context);
            state.Logout(context.Request.Headers.Authorization!);
            return Results.NoContent();
        });
        api.MapPost("auth/email/verification", (HttpContext context) =>
        {
            state.RequestEmailVerification(Caller(context));
            return Results.Accepted();
        });
        api.MapPost("auth/password/forgot", (PasswordResetRequest request) =>
        {
            state.RequestPasswordReset(request);
            return Results.Accepted();
        });

        // Roles and admin summaries
        api.MapGet("admin/accounts", (HttpContext context) => state.ListAccounts(Caller(context)));
        api.MapPut("admin/accounts/{accountId:guid}/role", (HttpContext context, Guid accountId, SetAccountRoleRequest request) =>
            state.SetRole(Caller(context), accountId, request.Role));
        api.MapGet("admin/dashboard", (HttpContext context) => state.Dashboard(Caller(context)));
        api.MapGet("admin/business", (HttpContext context) => state.Business(Caller(context)));

        // Subscriptions and payments
        api.MapPost("subscriptions/requests", (HttpContext context, CreateSubscriptionRequest request) =>
            state.CreateSubscriptionRequest(Caller(context), request.PlanId));
        api.MapGet("subscriptions/requests", (HttpContext context) => state.ListMySubscriptionRequests(Caller(context)));
        api.MapGet("admin/subscriptions/requests", (HttpContext context) =>
            state.ListPendingSubscriptionRequests(Caller(context)));
        api.MapPost("admin/subscriptions/requests/{requestId:guid}/review",
            (HttpContext context, Guid requestId, ReviewSubscriptionRequest review) =>
                state.ReviewSubscriptionRequest(Caller(context), requestId, review));
        api.MapPost("payments/telegram-link", (HttpContext context) => state.CreateTelegramPaymentLink(Caller(context)));

        // Support
        api.MapPost("support/conversations", (HttpContext context) => state.OpenSupportConversation(Caller(context)));
        api.MapGet("support/conversations", (HttpContext context) => state.ListSupportConversations(Caller(context)));
        api.MapPost("support/conversations/{conversationId:guid}/close", (HttpContext context, Guid conversationId) =>
            state.CloseSupportConversation(Caller(context), conversationId));
        api.MapGet("support/conversations/{conversationId:guid}/messages", (HttpContext context, Guid conversationId) =>
            state.ListSupportMessages(Caller(context), conversationId));
        api.MapPost("support/conversations/{conversationId:guid}/messages",
            (HttpContext context, Guid conversationId, SendSupportMessageRequest request) =>
                state.SendSupportMessage(Caller(context), conversationId, request.Text));

        // VPN and the WireGuard server agent
        api.MapGet("vpn/profiles", (HttpContext context) => state.VpnProfiles(Caller(context)));
        api.MapPost("vpn/wireguard/peer", (HttpContext context, WireGuardPeerRequest request) =>
            state.ProvisionPeer(Caller(context), request));
        api.MapDelete("vpn/wireguard/peer/{deviceId}", (HttpContext context, string deviceId) =>
        {
            state.RevokePeer(Caller(context), deviceId);
            return Results.NoContent();
        });
        api.MapGet("internal/wireguard/commands", (HttpContext context) =>
            state.AgentCommands(context.Request.Headers[AgentHeader].FirstOrDefault()));
        api.MapPost("internal/wireguard/ack", (HttpContext context, WireGuardAgentAck ack) =>
        {
            state.AcknowledgeAgentCommand(context.Request.Headers[AgentHeader].FirstOrDefault(), ack);
            return Results.NoContent();
        });

        // Trial and referral
        api.MapGet("trial", (HttpContext context) => state.Trial(Caller(context)));
        api.MapPost("trial/claim", (HttpContext context) => state.ClaimTrial(Caller(context)));
        api.MapGet("referral", (HttpContext context) => state.Referral(Caller(context)));
        api.MapPost("referral", (HttpContext context, ReferrerCodeRequest request) =>
            state.SetReferrer(Caller(context), request.Code));

        // Update feed: the newest release published in Backend:ReleasesFolder, and its package
        api.MapGet("app/releases/latest", (HttpRequest request, string? platform) =>
        {
            if (string.IsNullOrWhiteSpace(platform))
                throw new BackendException(400, "Не указана платформа.");
            if (LatestRelease(releasesFolder, platform.Trim()) is not { } release)
                return Results.NoContent();
            string package = Path.GetFileName(release.PackagePath);
            return Results.Json(new AppReleaseResponse(
                release.Version.ToString(),
                release.Manifest.Platform!,
                new Uri($"{request.Scheme}://{request.Host}/releases/{release.Version}/{Uri.EscapeDataString(package)}"),
                Uri.TryCreate(release.Manifest.StoreUri, UriKind.Absolute, out Uri? store) ? store : null,
                release.Manifest.ReleaseNotes ?? "",
                release.Manifest.Sha256 is { Length: > 0 } sha
                    ? sha.ToLowerInvariant()
                    : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(release.PackagePath))).ToLowerInvariant(),
                new FileInfo(release.PackagePath).Length));
        });
        app.MapGet("releases/{version}/{file}", (string version, string file) =>
        {
            if (string.IsNullOrWhiteSpace(releasesFolder) || !Version.TryParse(version, out _) ||
                ReadManifest(Path.Combine(releasesFolder, version)) is not { } manifest || manifest.Package != file)
                throw new BackendException(404, "Пакет обновления не найден.");
            return Results.File(Path.GetFullPath(Path.Combine(releasesFolder, version, file)), "application/octet-stream");
        });

        // Speed test: streams exactly the number of bytes asked for
        app.MapGet("speedtest/download", async (HttpContext context, long bytes, CancellationToken cancellationToken) =>
        {
            if (bytes is < 1 or > MaxSpeedTestBytes)
                throw new BackendException(400, "Размер загрузки должен быть от 1 байта до 1 ГиБ.");
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength = bytes;
            byte[] buffer = RandomNumberGenerator.GetBytes(64 * 1024);
            for (long left = bytes; left > 0; left -= buffer.Length)
                await context.Response.Body.WriteAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), cancellationToken);
        });

        return app;
    }

    private static PublishedRelease? LatestRelease(string? releasesFolder, string platform)
    {
        if (string.IsNullOrWhiteSpace(releasesFolder) || !Directory.Exists(releasesFolder))
            return null;
        return Directory.GetDirectories(releasesFolder)
            .Select(folder => (Folder: folder, Version: Version.TryParse(Path.GetFileName(folder), out Version? v) ? v : null))
            .Where(x => x.Version is not null)
            .Select(x => (x.Folder, x.Version, Manifest: ReadManifest(x.Folder)))
            .Where(x => x.Manifest is not null && string.Equals(x.Manifest.Platform, platform, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Version)
            .Select(x => new PublishedRelease(x.Version!, x.Manifest!, Path.Combine(x.Folder, x.Manifest!.Package!)))
            .FirstOrDefault();
    }

    // release.json names the package file beside it; a folder without both is not published.
    private static ReleaseManifest? ReadManifest(string folder)
    {
        string path = Path.Combine(folder, "release.json");
        if (!File.Exists(path))
            return null;
        ReleaseManifest? manifest = JsonSerializer.Deserialize<ReleaseManifest>(File.ReadAllText(path), JsonSerializerOptions.Web);
        return manifest is { Platform.Length: > 0, Package.Length: > 0 } &&
               Path.GetFileName(manifest.Package) == manifest.Package &&
               File.Exists(Path.Combine(folder, manifest.Package))
            ? manifest
            : null;
    }

    private sealed record ReleaseManifest(string? Platform, string? Package, string? StoreUri, string? ReleaseNotes, string? Sha256);

    private sealed record PublishedRelease(Version Version, ReleaseManifest Manifest, string PackagePath);

    private sealed record AppReleaseResponse(
        string Version,
        string Platform,
        Uri DownloadUri,
        Uri? StoreUri,
        string ReleaseNotes,
        string Sha256,
        long SizeBytes);
}
