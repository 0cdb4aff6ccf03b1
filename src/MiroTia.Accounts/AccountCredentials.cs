/*
 * Holds an account's email, password and optional sign-in settings as an immutable record.
 */
namespace MiroTia.Accounts
{
    /// <summary>
    /// When left out, PhoneNumber defaults to null and RememberMe to false.
    /// </summary>
    public sealed record AccountCredentials(string Email, string Password, string? PhoneNumber = null, bool RememberMe = false);
}
