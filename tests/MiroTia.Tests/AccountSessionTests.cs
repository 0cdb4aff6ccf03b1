/*
 * Runs `IAccountSession` wired as the application wires it through `AddMiroTiaApplication`,
 * against a `StandInServer`. Each provider gets a real `HttpClient`, a SQLite settings file named
 * after a device in a temp directory, and the single in-memory VPN profile store shared by every
 * provider in the test. Calling `Session` again with the same device name builds a fresh provider
 * over the same settings file. That is how these tests model an app restart that restores from the
 * stored token. Tests cover the sign-in lifecycle, refused versus unreachable servers, support
 * chats, subscription requests, trial and referral, and a full connect.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using MiroTia.Accounts;
using MiroTia.Core.Connection;
using MiroTia.Diagnostics;
using MiroTia.NetworkDiagnostics;
using MiroTia.Platform.Windows;
using MiroTia.Storage;
using MiroTia.UseCases;
using MiroTia.UseCases.Accounts;
using MiroTia.UseCases.Presentation;
using MiroTia.UseCases.Routing;

namespace MiroTia.Tests;

public sealed class AccountSessionTests : IDisposable
{
    private const string Password = "correct-horse-1";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp directory and
    /// settings files.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("mirotia-session-").FullName;
    /// <summary>
    /// Every provider built by `Start` is kept here so that `Dispose` can release it.
    /// </summary>
    private readonly List<ServiceProvider> _providers = [];
    /// <summary>
    /// One store is shared by every session in a test. Logout clearing it shows up in
    /// `Profiles.Count`, whichever session did the logout.
    /// </summary>
    private readonly MemoryProfileStore _profiles = new();

    public void Dispose()
    {
        // Providers are disposed before the directory that holds their settings files is deleted.
        _providers.ForEach(provider => provider.Dispose());
        Directory.Delete(_directory, recursive: true);
    }

    // One app start: the services as AddMiroTiaApplication registers them, over the device's settings file.
    private IAccountSession Session(StandInServer server, string device = "device") => Session(server.BaseAddress, device);

    /// <summary>
    /// Each call resolves the session from a new provider. Two calls with the same device share
    /// only the settings file and `_profiles`.
    /// </summary>
    private IAccountSession Session(Uri server, string device = "device") => Start(server, device).GetRequiredService<IAccountSession>();

    /// <summary>
    /// The optional `platform` callback runs before `AddMiroTiaApplication`, so a test can register
    /// a journal, diagnostics or an engine first.
    /// </summary>
    private ServiceProvider Start(Uri server, string device = "device", Action<IServiceCollection>? platform = null)
    {
        var services = new ServiceCollection()
            .AddSingleton(new HttpClient { BaseAddress = server })
            .AddSingleton<IAccountApiClient, AccountApiClient>()
            .AddSingleton<ISettingsStore>(new SqliteSettingsStore(Path.Combine(_directory, device + ".db")))
            .AddSingleton<IVpnProfileStore>(_profiles);
        platform?.Invoke(services);
        var provider = services.AddMiroTiaApplication().BuildServiceProvider();
        _providers.Add(provider);
        return provider;
    }

    private static Task<StandInServer> StartServerAsync() =>
        StandInServer.StartAsync(new Dictionary<string, string?> { ["Backend:AdminEmails"] = "admin@torterel.test" });

    [Fact]
    public async Task Session_registers_logs_in_restores_from_the_stored_token_and_logout_clears_token_and_profiles()
    {
        await using var server = await StartServerAsync();
        var session = Session(server);
        var registered = await session.RegisterAsync("user@torterel.test", Password);
        await session.LogoutAsync();
        // Logging in after logout returns a profile equal to the one registration returned.
        Assert.Equal(registered, await session.LoginAsync("user@torterel.test", Password));
        Assert.Equal(("user@torterel.test", "User"), (session.Profile?.Email, session.Profile?.Role));

        var trial = await session.ClaimTrialAsync();
        // Claiming the trial updates the cached profile at once: level "Trial", with an expiry
        // equal to the trial's `EndsAtUtc`.
        Assert.Equal(("Trial", trial.EndsAtUtc), (session.Profile?.SubscriptionLevel, session.Profile?.SubscriptionExpiresAtUtc));
        await session.RefreshVpnProfilesAsync();
        // Refreshing saves profiles per server id. The one for "vpn-nl-02" carries the client
        // private key.
        Assert.Contains("clientPrivateKey", _profiles.Profiles["vpn-nl-02"]);

        // A new provider over the same "device" file stands for a restart. `RestoreAsync` must
        // find the stored token and reload the profile.
        var restarted = Session(server);
        await restarted.RestoreAsync();
        Assert.Equal(("Trial", true), (restarted.Profile?.SubscriptionLevel, restarted.IsAuthenticated));

        await restarted.LogoutAsync();
        // Logout clears the token and the profile, and removes every saved VPN profile from the
        // shared store.
        Assert.Equal((false, null, 0), (restarted.IsAuthenticated, restarted.Profile, _profiles.Profiles.Count));
        // The first start still holds the token the server has just revoked: its logout is refused and still signs out.
        await session.LogoutAsync();
        Assert.False(session.IsAuthenticated);
        // A third start finds no token, because the logouts removed it from the shared settings
        // file.
        var afterLogout = Session(server);
        await afterLogout.RestoreAsync();
        Assert.Equal((false, null), (afterLogout.IsAuthenticated, afterLogout.Profile));
    }

    [Fact]
    public async Task Refused_login_or_token_leaves_the_session_signed_out_but_an_unreachable_server_keeps_the_token()
    {
        // The account is registered on a server that is disposed straight after, but its token
        // stays in the device's settings file.
        await using (var first = await StartServerAsync())
            await Session(first).RegisterAsync("user@torterel.test", Password);

        // The socket is bound but never listening, so connecting to its port is refused.
        using var closed = StandInServer.BindClosedSocket();
        var offline = Session(new Uri($"http://127.0.0.1:{((IPEndPoint)closed.LocalEndPoint!).Port}/"));
        // An unreachable server makes `RestoreAsync` throw a connection failure. The session stays
        // authenticated, keeping the stored token for a later try.
        var failure = await Assert.ThrowsAsync<HttpRequestException>(() => offline.RestoreAsync());
        Assert.True(AccountConnectionError.IsConnectionFailure(failure));
        Assert.True(offline.IsAuthenticated);

        // A server that does not know the token refuses it: the stored token is dropped.
        await using var second = await StartServerAsync();
        var refused = Session(second);
        await refused.RestoreAsync();
        Assert.Equal((false, null), (refused.IsAuthenticated, refused.Profile));

        // The second server has never seen this account, so login is refused with 401 and the
        // session stays signed out with no profile.
        var login = await Assert.ThrowsAsync<HttpRequestException>(() => refused.LoginAsync("user@torterel.test", Password));
        Assert.Equal((HttpStatusCode.Unauthorized, false, null), (login.StatusCode, refused.IsAuthenticated, refused.Profile));

        // Logout signs out even though the server at this address cannot be reached.
        await offline.LogoutAsync();
        Assert.False(offline.IsAuthenticated);
    }

    [Fact]
    public async Task Support_answers_and_closes_a_users_conversation()
    {
        await using var server = await StartServerAsync();
        // Three device names give three separate settings files, so three signed-in accounts can
        // coexist in one test.
        var admin = Session(server, "admin");
        var user = Session(server, "user");
        var support = Session(server, "support");
        await admin.RegisterAsync("admin@torterel.test", Password);
        await user.RegisterAsync("user@torterel.test", Password);
        var staff = await support.RegisterAsync("support@torterel.test", Password);
        await admin.SetRoleAsync(staff.Id, "Support");
        // The new role is seen only after `RestoreAsync` reloads the support account's profile.
        await support.RestoreAsync();
        Assert.Equal("Support", support.Profile?.Role);

        var conversation = await user.OpenSupportConversationAsync();
        await user.SendSupportMessageAsync(conversation.Id, "Не подключается VPN");
        // The support queue holds exactly one conversation, showing the user's last message.
        var queued = Assert.Single(await support.ListSupportConversationsAsync());
        Assert.Equal((conversation.Id, "Не подключается VPN"), (queued.Id, queued.LastMessage));
        await support.SendSupportMessageAsync(conversation.Id, "Перезапустите приложение");
        Assert.Equal("Closed", (await support.CloseSupportConversationAsync(conversation.Id)).Status);
        // A closed conversation drops out of the support queue, yet the user still sees it, with
        // status "Closed".
        Assert.Empty(await support.ListSupportConversationsAsync());

        var messages = await user.ListSupportMessagesAsync(conversation.Id);
        // Messages come back in sending order, each tagged with its sender's role.
        Assert.Equal(["User", "Support"], messages.Select(message => message.SenderRole));
        Assert.Equal("Closed", Assert.Single(await user.ListSupportConversationsAsync()).Status);
    }

    [Fact]
    public async Task Subscription_request_approved_by_admin_extends_the_users_subscription()
    {
        await using var server = await StartServerAsync();
        var admin = Session(server, "admin");
        var user = Session(server, "user");
        await admin.RegisterAsync("admin@torterel.test", Password);
        await user.RegisterAsync("user@torterel.test", Password);
        Assert.StartsWith("tg://", await user.CreateTelegramPaymentLinkAsync());

        // The user asks for the "1m" plan. The request stays pending until the admin reviews it.
        var request = await user.RequestSubscriptionAsync("1m");
        // The admin dashboard counts the one pending request.
        Assert.Equal(1, (await admin.GetAdminDashboardAsync()).PendingSubscriptionRequests);
        Assert.Equal(request.Id, Assert.Single(await admin.ListPendingSubscriptionRequestsAsync()).Id);
        Assert.Equal("Approved", (await admin.ReviewSubscriptionRequestAsync(request.Id, "approve")).Status);

        // The user's cached profile changes only after `RestoreAsync`. The approved plan leaves
        // the expiry more than 29 days ahead.
        await user.RestoreAsync();
        Assert.True(user.Profile?.SubscriptionExpiresAtUtc > DateTimeOffset.UtcNow.AddDays(29));
        Assert.Equal("Approved", Assert.Single(await user.ListMySubscriptionRequestsAsync()).Status);
        // The admin's account list holds both registered accounts.
        Assert.Equal(2, (await admin.ListAccountsAsync()).Count);
    }

    [Fact]
    public async Task Trial_is_claimed_once_and_a_referrer_code_counts_the_invitation()
    {
        await using var server = await StartServerAsync();
        var inviter = Session(server, "inviter");
        var invited = Session(server, "invited");
        var inviterAccount = await inviter.RegisterAsync("inviter@torterel.test", Password);
        await invited.RegisterAsync("invited@torterel.test", Password);

        Assert.True((await invited.GetTrialAsync()).Eligible);
        // The claim result reports reason "used", and eligibility is false afterwards, so a trial
        // can be claimed only once.
        Assert.Equal("used", (await invited.ClaimTrialAsync()).Reason);
        Assert.False((await invited.GetTrialAsync()).Eligible);

        // Once a referrer is set, the invited account can no longer enter a code.
        Assert.False((await invited.SetReferrerAsync(inviterAccount.PublicId)).CanEnterCode);
        var referral = await inviter.GetReferralAsync();
        // The inviter's referral code is its public id, and its invited count rose to 1.
        Assert.Equal((inviterAccount.PublicId, 1), (referral.Code, referral.Invited));
    }

    [Fact]
    public async Task Connect_fetches_the_accounts_profile_for_the_engine_and_a_refused_fetch_carries_the_servers_message()
    {
        await using var server = await StartServerAsync();
        using var journal = new SerilogSystemJournal(Path.Combine(_directory, "journal"));
        var provider = Start(server.BaseAddress, platform: collection => collection
            .AddSingleton<ISystemJournal>(journal)
            .AddMiroTiaNetworkDiagnostics(new Uri(server.BaseAddress, "speedtest/download"))
            .AddSingleton<IVpnEngine>(services => new WindowsVpnEngine(journal, _profiles, services.GetRequiredService<IVpnServiceRoutingPolicyStore>(),
                services.GetRequiredService<IVpnServiceRoutingEngineState>(), services.GetRequiredService<ISettingsStore>())
            {
                DataDirectory = Path.Combine(_directory, "data"),
                StartProcess = info => Process.Start(new ProcessStartInfo("true") { RedirectStandardOutput = info.RedirectStandardOutput })!
            }));
        var session = provider.GetRequiredService<IAccountSession>();
        var engine = provider.GetRequiredService<IVpnEngine>();
        await session.RegisterAsync("user@torterel.test", Password);

        // As the main window connects: the account's profiles first, then the route.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => session.RefreshVpnProfilesAsync());
        // Without a trial or subscription, the profile fetch is refused, and the exception carries
        // the server's message.
        Assert.Equal("VPN-профили доступны только с активной подпиской или пробным периодом.", refused.Message);
        await session.ClaimTrialAsync();
        await session.RefreshVpnProfilesAsync();
        // The route selector measures the candidate routes and connects through the engine
        // registered above.
        await provider.GetRequiredService<IAutomaticVpnRouteSelector>().ConnectBestAsync();

        Assert.Equal(ConnectionState.Connected, (await engine.GetStatusAsync()).State);
        // The engine wrote its configuration file under `DataDirectory`, with the endpoint on
        // loopback.
        Assert.Contains("Endpoint = 127.0.0.1:", await File.ReadAllTextAsync(Path.Combine(_directory, "data", "TorterelVPN.conf")));
        await engine.DisconnectAsync();
    }

    /// <summary>
    /// Only the overloads that take a server id store anything, in `Profiles`. The overloads
    /// without one read null and write nothing.
    /// </summary>
    private sealed class MemoryProfileStore : IVpnServerProfileStore
    {
        public Dictionary<string, string> Profiles { get; } = [];
        public Task<string?> GetProfileAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);
        public Task SaveProfileAsync(string profile, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task ClearProfileAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<string?> GetProfileAsync(string serverId, CancellationToken cancellationToken = default) =>
            Task.FromResult(Profiles.GetValueOrDefault(serverId));
        public Task SaveProfileAsync(string serverId, string profile, CancellationToken cancellationToken = default)
        {
            // Saving again under the same server id overwrites the earlier profile.
            Profiles[serverId] = profile;
            return Task.CompletedTask;
        }
        public Task ClearProfileAsync(string serverId, CancellationToken cancellationToken = default)
        {
            // Removing an id that is not present does nothing.
            Profiles.Remove(serverId);
            return Task.CompletedTask;
        }
    }
}
