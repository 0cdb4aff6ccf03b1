namespace MiroTia.Accounts;

using System;
using System.Net.Http.Json;
using System.Text.Json;

/// <summary>Состояние единоразового промо-периода.</summary>
public sealed record TrialStatus(
    bool Eligible,
    string Reason,
    DateTimeOffset? StartedAtUtc,
    DateTimeOffset? EndsAtUtc,
    bool DiscountActive,
    DateTimeOffset? DiscountEndsAtUtc,
    int DiscountPercent,
    string DiscountPlanId);

/// <summary>Код приглашения и статистика рекомендаций.</summary>
public sealed record ReferralStatus(
    int Code,
    int Invited,
    int Rewarded,
    int BonusDays,
    int? ReferrerCode,
    bool CanEnterCode);

/// <summary>Суммарные назначенные платежи по валютам; суммы не конвертируются.</summary>
public sealed record AdminRevenue(
    string Currency,
    int Payments,
    decimal Amount,
    int PaymentsLast24h);
