namespace MiroTia.Accounts
{
    /// <summary>
    /// Request to initiate a password reset (send email with token)
    /// </summary>
    public sealed record PasswordResetRequest(string Email);

    /// <summary>
    /// Request to complete password reset with new password
    /// </summary>
    public sealed record CompletePasswordResetRequest(string Token, string NewPassword);

    /// <summary>
    /// Request to verify reset token is valid
    /// </summary>
    public sealed record VerifyTokenRequest(string Token);

    /// <summary>
    /// Request for phone number verification
    /// </summary>
    public sealed record VerifyPhoneRequest(string Code);

    /// <summary>
    /// Request to verify email code
    /// </summary>
    public sealed record VerifyEmailCodeRequest(string Email, string Code);
}
