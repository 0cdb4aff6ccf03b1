// Stand-in for the product's servers: the in-memory state of the Torterel account API
// (accounts, tokens, subscriptions, support chats, VPN peers, trial and referral). Nothing is persisted.
using System.Security.Cryptography;
using MiroTia.Accounts;

namespace TorterelBackend;

/// <summary>An answer refused with an HTTP status and a message the client shows.</summary>
public sealed class BackendException(int statusCode, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;
}

public sealed record ReferrerCodeRequest(int Code);

public sealed class BackendState
{
    public const string ServerId = "vpn-nl-02";
    private const int ServerPort = 51820;
    private const int TrialDays = 3;
    private const int DiscountDaysAfterTrial = 2;
    private const int DiscountPercent = 30;
    private const string DiscountPlanId = "1m";
    private const int ReferralBonusDays = 3;
    private const string PaidLevel = "Premium";
    private const string TrialLevel = "Trial";
    private const string FreeLevel = "Free";
    // The stand-in's one node: its rated size; it carries no traffic, so its egress is 0.
    private const int NodeMaxPeers = 250;
    private const int NodeCapacityMbps = 1000;

    private static readonly Plan[] Plans =
    [
        new("1m", "1 месяц", 299m, 30),
        new("6m", "6 месяцев", 1490m, 180),
        new("12m", "12 месяцев", 2690m, 365)
    ];

    private readonly object _gate = new();
    private readonly HashSet<string> _adminEmails;
    private readonly string _vpnServerAddress;
    private readonly string _agentSecret;
    private readonly string _serverPublicKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    private readonly Dictionary<Guid, Account> _accounts = [];
    private readonly Dictionary<string, Session> _sessions = [];
    private readonly List<SubscriptionRequest> _subscriptionRequests = [];
    private readonly List<SupportConversation> _conversations = [];
    private readonly List<SupportMessage> _messages = [];
    private readonly List<Peer> _peers = [];
    private readonly List<PendingCommand> _commands = [];
    private readonly List<(Guid AccountId, DateTimeOffset AtUtc)> _emailVerificationRequests = [];
    private readonly List<(Guid AccountId, DateTimeOffset AtUtc)> _passwordResetRequests = [];
    private int _nextPublicId = 100001;
    private int _nextAddress = 2;
    private long _nextMessageId = 1;
    private DateTimeOffset? _lastAgentPollUtc;

    public BackendState(IConfiguration configuration)
    {
        _adminEmails = (configuration["Backend:AdminEmails"] ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _vpnServerAddress = configuration["Backend:VpnServerAddress"] is { Length: > 0 } address ? address : "127.0.0.1";
        _agentSecret = configuration["Backend:AgentSecret"] is { Length: > 0 } secret ? secret : "stand-in-agent";
    }

    // --- Accounts ---

    public AccountAuthResponse Register(AccountCredentials credentials)
    {
        string email = (credentials.Email ?? "").Trim();
        if (email.Length < 3 || !email.Contains('@'))
            throw new BackendException(400, "Укажите корректный e-mail.");
        if ((credentials.Password ?? "").Length < 8)
            throw new BackendException(400, "Пароль должен содержать не менее 8 символов.");
        lock (_gate)
        {
            if (FindByEmail(email) is not null)
                throw new BackendException(409, "Аккаунт с таким e-mail уже существует.");
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            var account = new Account
            {
                Id = Guid.NewGuid(),
                Email = email,
                Salt = salt,
                PasswordHash = Hash(credentials.Password!, salt),
                Role = _adminEmails.Contains(email) ? AccountRoles.Admin : AccountRoles.User,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                PublicId = _nextPublicId++,
                PhoneNumber = string.IsNullOrWhiteSpace(credentials.PhoneNumber) ? null : credentials.PhoneNumber.Trim()
            };
            _accounts.Add(account.Id, account);
            return IssueToken(account, credentials.RememberMe);
        }
    }

    public AccountAuthResponse Login(AccountCredentials credentials)
    {
        lock (_gate)
        {
            Account? account = FindByEmail((credentials.Email ?? "").Trim());
            if (account is null ||
                !CryptographicOperations.FixedTimeEquals(account.PasswordHash, Hash(credentials.Password ?? "", account.Salt)))
                throw new BackendException(401, "Неверный e-mail или пароль.");
            return IssueToken(account, credentials.RememberMe);
        }
    }

    public Account Authenticate(string? authorization)
    {
        const string prefix = "Bearer ";
        lock (_gate)
        {
            if (authorization is not null && authorization.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                _sessions.TryGetValue(authorization[prefix.Length..].Trim(), out Session? session) &&
                session.ExpiresAtUtc > DateTimeOffset.UtcNow)
                return _accounts[session.AccountId];
            throw new BackendException(401, "Сессия истекла или не найдена. Войдите снова.");
        }
    }

    public AccountProfile Profile(Account account)
    {
        lock (_gate)
            return ToProfile(account);
    }

    public void Logout(string authorization)
    {
        lock (_gate)
            _sessions.Remove(authorization["Bearer ".Length..].Trim());
    }

    public void RequestEmailVerification(Account account)
    {
        lock (_gate)
        {
            if (account.EmailVerified)
                throw new BackendException(409, "E-mail уже подтверждён.");
            // The stand-in sends no mail: the request is only recorded.
            _emailVerificationRequests.Add((account.Id, DateTimeOffset.UtcNow));
        }
    }

    public void RequestPasswordReset(PasswordResetRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Email))
            throw new BackendException(400, "Укажите e-mail.");
        lock (_gate)
        {
            // Recorded only for a known account; the answer is the same either way and no mail is sent.
            if (FindByEmail(request.Email.Trim()) is { } account)
                _passwordResetRequests.Add((account.Id, DateTimeOffset.UtcNow));
        }
    }

    // --- Roles ---

    public IReadOnlyList<AccountProfile> ListAccounts(Account caller)
    {
        lock (_gate)
        {
            RequireAdmin(caller);
            return _accounts.Values.OrderBy(x => x.PublicId).Select(ToProfile).ToList();
        }
    }

    public AccountProfile SetRole(Account caller, Guid accountId, string? role)
    {
        lock (_gate)
        {
            RequireAdmin(caller);
            string newRole = AccountRoles.All
                .FirstOrDefault(x => string.Equals(x.Id, role?.Trim(), StringComparison.OrdinalIgnoreCase))?.Id
                ?? throw new BackendException(400, "Неизвестная роль.");
            if (!_accounts.TryGetValue(accountId, out Account? target))
                throw new BackendException(404, "Аккаунт не найден.");
            if (target.Role == AccountRoles.Admin && newRole != AccountRoles.Admin)
            {
                if (target.Id == caller.Id)
                    throw new BackendException(409, "Нельзя снять роль Admin с самого себя.");
                if (_accounts.Values.Count(x => x.Role == AccountRoles.Admin) == 1)
                    throw new BackendException(409, "Нельзя понизить последнего активного администратора.");
            }
            target.Role = newRole;
            return ToProfile(target);
        }
    }

    // --- Subscriptions and payments ---

    public SubscriptionRequest CreateSubscriptionRequest(Account caller, string? planId)
    {
        lock (_gate)
        {
            Plan plan = Plans.FirstOrDefault(x => string.Equals(x.Id, planId?.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new BackendException(400, "Неизвестный тариф. Доступны 1, 6 и 12 месяцев.");
            decimal price = plan.Id == DiscountPlanId && Trial(caller).DiscountActive
                ? Math.Round(plan.Price * (100 - DiscountPercent) / 100m)
                : plan.Price;
            var request = new SubscriptionRequest(Guid.NewGuid(), caller.Id, caller.Email, plan.Id, plan.Name, price, "RUB",
                plan.DurationDays, "Pending", DateTimeOffset.UtcNow, null, null, null, caller.PublicId);
            _subscriptionRequests.Add(request);
            return request;
        }
    }

    public IReadOnlyList<SubscriptionRequest> ListMySubscriptionRequests(Account caller)
    {
        lock (_gate)
            return _subscriptionRequests.Where(x => x.UserId == caller.Id).OrderByDescending(x => x.RequestedAtUtc).ToList();
    }

    public IReadOnlyList<SubscriptionRequest> ListPendingSubscriptionRequests(Account caller)
    {
        lock (_gate)
        {
            RequireAdmin(caller);
            return _subscriptionRequests.Where(x => x.Status == "Pending").OrderBy(x => x.RequestedAtUtc).ToList();
        }
    }

    public SubscriptionRequest ReviewSubscriptionRequest(Account caller, Guid requestId, ReviewSubscriptionRequest review)
    {
        lock (_gate)
        {
            RequireAdmin(caller);
            int index = _subscriptionRequests.FindIndex(x => x.Id == requestId);
            if (index < 0)
                throw new BackendException(404, "Заявка не найдена.");
            SubscriptionRequest request = _subscriptionRequests[index];
            if (request.Status != "Pending")
                throw new BackendException(409, "Заявка уже рассмотрена.");
            string status = review.Decision?.Trim().ToLowerInvariant() switch
            {
                "approve" => "Approved",
                "reject" => "Rejected",
                _ => throw new BackendException(400, "Решение должно быть approve или reject.")
            };
            if (status == "Approved" && _accounts.TryGetValue(request.UserId, out Account? user))
            {
                bool firstPayment = !_subscriptionRequests.Any(x => x.UserId == user.Id && x.Status == "Approved");
                Extend(user, request.DurationDays, PaidLevel);
                if (firstPayment && user.ReferrerCode is { } code &&
                    _accounts.Values.FirstOrDefault(x => x.PublicId == code) is { } referrer)
                {
                    Extend(referrer, ReferralBonusDays, referrer.SubscriptionExpiresAtUtc > DateTimeOffset.UtcNow
                        ? referrer.SubscriptionLevel
                        : PaidLevel);
                    user.ReferralRewarded = true;
                }
            }
            SubscriptionRequest reviewed = request with
            {
                Status = status,
                ReviewedByAccountId = caller.Id,
                ReviewedAtUtc = DateTimeOffset.UtcNow,
                ReviewNote = string.IsNullOrWhiteSpace(review.Note) ? null : review.Note.Trim()
            };
            _subscriptionRequests[index] = reviewed;
            return reviewed;
        }
    }

    public TelegramPaymentLink CreateTelegramPaymentLink(Account caller)
    {
        // A billing stand-in: the link leads to no payment and nothing is ever marked paid by it.
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        return new TelegramPaymentLink($"tg://resolve?domain=TorterelVpnBot&start=pay_{nonce}", DateTimeOffset.UtcNow.AddMinutes(3));
    }

    // --- Support ---

    public SupportConversation OpenSupportConversation(Account caller)
    {
        lock (_gate)
        {
            if (_conversations.FirstOrDefault(x => x.UserId == caller.Id && x.Status == "Open") is { } open)
                return open;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            var conversation = new SupportConversation(Guid.NewGuid(), caller.Id, now, now, "Open", null, caller.PublicId);
            _conversations.Add(conversation);
            return conversation;
        }
    }

    public IReadOnlyList<SupportConversation> ListSupportConversations(Account caller)
    {
        lock (_gate)
        {
            return _conversations
                .Where(x => IsStaff(caller) ? x.Status == "Open" : x.UserId == caller.Id)
                .OrderBy(x => x.Status == "Open" ? 0 : 1)
                .ThenByDescending(x => x.UpdatedAtUtc)
                .ToList();
        }
    }

    public SupportConversation CloseSupportConversation(Account caller, Guid conversationId)
    {
        lock (_gate)
        {
            if (!IsStaff(caller))
                throw new BackendException(403, "Закрывать обращения могут только сотрудники поддержки.");
            int index = FindConversation(caller, conversationId);
            SupportConversation closed = _conversations[index] with { Status = "Closed", UpdatedAtUtc = DateTimeOffset.UtcNow };
            _conversations[index] = closed;
            return closed;
        }
    }

    public IReadOnlyList<SupportMessage> ListSupportMessages(Account caller, Guid conversationId)
    {
        lock (_gate)
        {
            FindConversation(caller, conversationId);
            return _messages.Where(x => x.ConversationId == conversationId).OrderBy(x => x.Id).ToList();
        }
    }

    public SupportMessage SendSupportMessage(Account caller, Guid conversationId, string? text)
    {
        string body = (text ?? "").Trim();
        if (body.Length is 0 or > 4000)
            throw new BackendException(400, "Сообщение должно содержать от 1 до 4000 символов.");
        lock (_gate)
        {
            int index = FindConversation(caller, conversationId);
            SupportConversation conversation = _conversations[index];
            if (conversation.Status != "Open")
                throw new BackendException(409, "Обращение закрыто. Откройте новое обращение.");
            DateTimeOffset now = DateTimeOffset.UtcNow;
            var message = new SupportMessage(_nextMessageId++, conversationId, conversation.UserId, caller.Id, caller.Role,
                body, now, conversation.PublicUserId);
            _messages.Add(message);
            _conversations[index] = conversation with { UpdatedAtUtc = now, LastMessage = body };
            return message;
        }
    }

    // --- VPN ---

    public IReadOnlyList<VpnServerProfile> VpnProfiles(Account caller)
    {
        lock (_gate)
        {
            RequireActiveAccess(caller);
            caller.ProfileAddress ??= AllocateAddress();
            string profile = System.Text.Json.JsonSerializer.Serialize(new
            {
                serverAddress = _vpnServerAddress,
                serverPort = ServerPort,
                clientAddress = caller.ProfileAddress,
                clientPrivateKey = caller.ClientPrivateKey,
                serverPublicKey = _serverPublicKey,
                displayName = "Нидерланды · " + ServerId
            });
            return [new VpnServerProfile(ServerId, profile, caller.SubscriptionExpiresAtUtc!.Value)];
        }
    }

    public WireGuardPeerProfile ProvisionPeer(Account caller, WireGuardPeerRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.DeviceId) || !IsWireGuardKey(request.ClientPublicKey))
            throw new BackendException(400, "Укажите устройство и открытый ключ WireGuard.");
        lock (_gate)
        {
            RequireActiveAccess(caller);
            string deviceId = request.DeviceId.Trim();
            Peer? peer = _peers.FirstOrDefault(x => x.AccountId == caller.Id && x.DeviceId == deviceId);
            if (peer is null)
            {
                peer = new Peer(caller.Id, deviceId, AllocateAddress()) { ClientPublicKey = request.ClientPublicKey.Trim() };
                _peers.Add(peer);
            }
            else if (peer.ClientPublicKey != request.ClientPublicKey.Trim())
            {
                Queue("remove", peer);
                peer.ClientPublicKey = request.ClientPublicKey.Trim();
                peer.Applied = false;
            }
            Queue("add", peer);
            return new WireGuardPeerProfile(ServerId, _vpnServerAddress, ServerPort, peer.ClientAddress, _serverPublicKey,
                caller.SubscriptionExpiresAtUtc!.Value);
        }
    }

    public void RevokePeer(Account caller, string deviceId)
    {
        lock (_gate)
        {
            Peer peer = _peers.FirstOrDefault(x => x.AccountId == caller.Id && x.DeviceId == deviceId)
                ?? throw new BackendException(404, "Устройство не найдено.");
            _peers.Remove(peer);
            Queue("remove", peer);
        }
    }

    public IReadOnlyList<WireGuardAgentCommand> AgentCommands(string? secret)
    {
        lock (_gate)
        {
            RequireAgent(secret);
            _lastAgentPollUtc = DateTimeOffset.UtcNow;
            return _commands.Where(x => x.Ack is null).Select(x => x.Command).ToList();
        }
    }

    public void AcknowledgeAgentCommand(string? secret, WireGuardAgentAck ack)
    {
        lock (_gate)
        {
            RequireAgent(secret);
            PendingCommand pending = _commands.FirstOrDefault(x => x.Command.Id == ack.CommandId)
                ?? throw new BackendException(404, "Команда не найдена.");
            pending.Ack = ack;
            WireGuardAgentCommand command = pending.Command;
            if (_peers.FirstOrDefault(x => x.AccountId == command.AccountId && x.ClientAddress == command.ClientAddress &&
                                           x.ClientPublicKey == command.ClientPublicKey) is { } peer)
                peer.Applied = ack.Success && command.Operation == "add";
        }
    }

    // --- Trial and referral ---

    public TrialStatus Trial(Account caller)
    {
        lock (_gate)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (caller.TrialStartedAtUtc is not { } started)
            {
                bool paid = IsPaidActive(caller, now) ||
                    _subscriptionRequests.Any(x => x.UserId == caller.Id && x.Status == "Approved");
                return new TrialStatus(!paid, paid ? "subscribed" : "available", null, null, false, null, DiscountPercent, DiscountPlanId);
            }
            DateTimeOffset ends = started.AddDays(TrialDays);
            DateTimeOffset discountEnds = ends.AddDays(DiscountDaysAfterTrial);
            bool discountActive = now < discountEnds &&
                !_subscriptionRequests.Any(x => x.UserId == caller.Id && x.Status == "Approved");
            return new TrialStatus(false, "used", started, ends, discountActive, discountEnds, DiscountPercent, DiscountPlanId);
        }
    }

    public TrialStatus ClaimTrial(Account caller)
    {
        lock (_gate)
        {
            TrialStatus status = Trial(caller);
            if (!status.Eligible)
                throw new BackendException(409, status.Reason == "used"
                    ? "Пробный период уже использован."
                    : "Пробный период доступен только до первой оплаты.");
            caller.TrialStartedAtUtc = DateTimeOffset.UtcNow;
            caller.SubscriptionLevel = TrialLevel;
            caller.SubscriptionExpiresAtUtc = caller.TrialStartedAtUtc.Value.AddDays(TrialDays);
            return Trial(caller);
        }
    }

    public ReferralStatus Referral(Account caller)
    {
        lock (_gate)
        {
            List<Account> invited = _accounts.Values.Where(x => x.ReferrerCode == caller.PublicId).ToList();
            return new ReferralStatus(caller.PublicId, invited.Count, invited.Count(x => x.ReferralRewarded), ReferralBonusDays,
                caller.ReferrerCode, caller.ReferrerCode is null);
        }
    }

    public ReferralStatus SetReferrer(Account caller, int code)
    {
        lock (_gate)
        {
            if (caller.ReferrerCode is not null)
                throw new BackendException(409, "Код пригласившего уже указан.");
            if (code == caller.PublicId)
                throw new BackendException(400, "Нельзя указать собственный код.");
            if (!_accounts.Values.Any(x => x.PublicId == code))
                throw new BackendException(404, "Пользователь с таким ID не найден.");
            caller.ReferrerCode = code;
            return Referral(caller);
        }
    }

    // --- Admin summaries ---

    public AdminDashboard Dashboard(Account caller)
    {
        lock (_gate)
        {
            RequireAdmin(caller);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            return new AdminDashboard(
                _accounts.Count,
                _accounts.Values.Count(x => IsPaidActive(x, now)),
                _conversations.Count(x => x.Status == "Open"),
                _subscriptionRequests.Count(x => x.Status == "Pending"));
        }
    }

    public AdminBusinessSummary Business(Account caller)
    {
        lock (_gate)
        {
            RequireAdmin(caller);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            List<SubscriptionRequest> approved30d = _subscriptionRequests
                .Where(x => x.Status == "Approved" && x.ReviewedAtUtc >= now.AddDays(-30)).ToList();
            int onlinePeers = _peers.Count(x => x.Applied);
            bool agentAlive = _lastAgentPollUtc is { } poll && now - poll < TimeSpan.FromMinutes(2);
            return new AdminBusinessSummary(
                now,
                onlinePeers,
                _sessions.Values.Where(x => x.ExpiresAtUtc > now).Select(x => x.AccountId).Distinct().Count(),
                _accounts.Values.Count(x => x.CreatedAtUtc >= now.AddDays(-7)),
                _accounts.Values.Count(x => IsPaidActive(x, now)),
                _accounts.Values.Count(x => IsPaidActive(x, now) && x.SubscriptionExpiresAtUtc <= now.AddDays(3)),
                approved30d.GroupBy(x => x.Currency)
                    .Select(g => new AdminRevenue(g.Key, g.Count(), g.Sum(x => x.Price), g.Count(x => x.ReviewedAtUtc >= now.AddDays(-1))))
                    .ToList(),
                _accounts.Values.Count(x => x.TrialStartedAtUtc is not null),
                _accounts.Values.Count(x => x.TrialStartedAtUtc?.AddDays(TrialDays) > now),
                _accounts.Values.Count(x => x.ReferrerCode is not null),
                _accounts.Values.Count(x => x.ReferralRewarded),
                [new AdminNodeLoad(ServerId, "NL", agentAlive ? "online" : "offline", onlinePeers, NodeMaxPeers, 0, NodeCapacityMbps, _lastAgentPollUtc)]);
        }
    }

    // --- Helpers ---

    private Account? FindByEmail(string email) =>
        _accounts.Values.FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase));

    private AccountAuthResponse IssueToken(Account account, bool rememberMe)
    {
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        DateTimeOffset expires = DateTimeOffset.UtcNow.AddDays(rememberMe ? 30 : 1);
        _sessions[token] = new Session(account.Id, expires);
        return new AccountAuthResponse(token, expires, ToProfile(account));
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static AccountProfile ToProfile(Account x)
    {
        bool active = x.SubscriptionExpiresAtUtc > DateTimeOffset.UtcNow;
        return new AccountProfile(x.Id, x.Email, x.Role, x.CreatedAtUtc, 0m, active ? x.SubscriptionLevel : FreeLevel,
            x.SubscriptionExpiresAtUtc, x.EmailVerified, false, x.PhoneNumber, 1, x.PublicId, false);
    }

    private static bool IsPaidActive(Account x, DateTimeOffset now) =>
        x.SubscriptionLevel == PaidLevel && x.SubscriptionExpiresAtUtc > now;

    private static void Extend(Account account, int days, string level)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        bool active = account.SubscriptionExpiresAtUtc > now;
        account.SubscriptionExpiresAtUtc = (active ? account.SubscriptionExpiresAtUtc!.Value : now).AddDays(days);
        account.SubscriptionLevel = level;
    }

    private static bool IsStaff(Account account) => account.Role is AccountRoles.Support or AccountRoles.Admin;

    private static void RequireAdmin(Account account)
    {
        if (account.Role != AccountRoles.Admin)
            throw new BackendException(403, "Недостаточно прав: нужна роль Admin.");
    }

    private static void RequireActiveAccess(Account account)
    {
        if (!(account.SubscriptionExpiresAtUtc > DateTimeOffset.UtcNow))
            throw new BackendException(403, "VPN-профили доступны только с активной подпиской или пробным периодом.");
    }

    private void RequireAgent(string? secret)
    {
        if (secret is null || !CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(secret), System.Text.Encoding.UTF8.GetBytes(_agentSecret)))
            throw new BackendException(401, "Неверный ключ агента WireGuard.");
    }

    private int FindConversation(Account caller, Guid conversationId)
    {
        int index = _conversations.FindIndex(x => x.Id == conversationId);
        if (index < 0)
            throw new BackendException(404, "Обращение не найдено.");
        if (!IsStaff(caller) && _conversations[index].UserId != caller.Id)
            throw new BackendException(403, "Нет доступа к этому обращению.");
        return index;
    }

    private string AllocateAddress()
    {
        int n = _nextAddress++;
        return $"10.8.{n / 250}.{n % 250 + 2}/32";
    }

    private void Queue(string operation, Peer peer) =>
        _commands.Add(new PendingCommand(new WireGuardAgentCommand(Guid.NewGuid(), operation, peer.ClientPublicKey,
            peer.ClientAddress, peer.AccountId)));

    private static bool IsWireGuardKey(string? value)
    {
        var buffer = new byte[64];
        return value is not null && Convert.TryFromBase64String(value.Trim(), buffer, out int written) && written == 32;
    }

    private sealed record Plan(string Id, string Name, decimal Price, int DurationDays);

    private sealed record Session(Guid AccountId, DateTimeOffset ExpiresAtUtc);

    private sealed class PendingCommand(WireGuardAgentCommand command)
    {
        public WireGuardAgentCommand Command { get; } = command;
        public WireGuardAgentAck? Ack { get; set; }
    }

    private sealed class Peer(Guid accountId, string deviceId, string clientAddress)
    {
        public Guid AccountId { get; } = accountId;
        public string DeviceId { get; } = deviceId;
        public string ClientAddress { get; } = clientAddress;
        public required string ClientPublicKey { get; set; }
        public bool Applied { get; set; }
    }
}

public sealed class Account
{
    public required Guid Id { get; init; }
    public required string Email { get; init; }
    public required byte[] Salt { get; init; }
    public required byte[] PasswordHash { get; init; }
    public required string Role { get; set; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required int PublicId { get; init; }
    public string? PhoneNumber { get; init; }
    public bool EmailVerified { get; set; }
    public string SubscriptionLevel { get; set; } = "Free";
    public DateTimeOffset? SubscriptionExpiresAtUtc { get; set; }
    public DateTimeOffset? TrialStartedAtUtc { get; set; }
    public int? ReferrerCode { get; set; }
    public bool ReferralRewarded { get; set; }
    public string ClientPrivateKey { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    public string? ProfileAddress { get; set; }
}
