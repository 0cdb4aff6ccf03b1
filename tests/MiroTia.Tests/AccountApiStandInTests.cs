/*
 * Calls `AccountApiClient` against a `StandInServer` that each test starts and disposes itself.
 * Covers the register, login, profile and logout round trip. Refusals reach the caller as
 * `HttpRequestException` carrying both the server's status code and the server's own message text.
 * Admin rights come only from the `Backend:AdminEmails` setting passed when the server starts.
 */
using System.Net;
using MiroTia.Accounts;

namespace MiroTia.Tests;

public sealed class AccountApiStandInTests
{
    /// <summary>
    /// Only the test that passes this address under `Backend:AdminEmails` gets an admin.
    /// Registering with it then yields `AccountRoles.Admin` with no separate role change.
    /// </summary>
    private const string AdminEmail = "admin@torterel.test";

    [Fact]
    public async Task Register_login_me_and_logout()
    {
        await using var server = await StandInServer.StartAsync();
        var client = new AccountApiClient(new HttpClient { BaseAddress = server.BaseAddress });
        var credentials = new AccountCredentials("user@torterel.test", "correct-horse");

        var registered = await client.RegisterAsync(credentials);
        var login = await client.LoginAsync(credentials);
        var me = await client.GetProfileAsync(login.AccessToken);
        await client.LogoutAsync(login.AccessToken);

        // The profile read with the login token has the same id that registration returned, so
        // login finds the account created by register.
        Assert.Equal((registered.Profile.Id, "user@torterel.test", AccountRoles.User), (me.Id, me.Email, me.Role));
        // Logout revokes the token on the server: the same token is now refused with 401, not just
        // forgotten by the client.
        var signedOut = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetProfileAsync(login.AccessToken));
        Assert.Equal(HttpStatusCode.Unauthorized, signedOut.StatusCode);
    }

    [Fact]
    public async Task Refused_login_reaches_the_caller_with_the_server_message()
    {
        await using var server = await StandInServer.StartAsync();
        var client = new AccountApiClient(new HttpClient { BaseAddress = server.BaseAddress });
        await client.RegisterAsync(new AccountCredentials("user@torterel.test", "correct-horse"));

        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            client.LoginAsync(new AccountCredentials("user@torterel.test", "wrong-password")));

        // The exception message is the server's Russian text, not a generic description of the
        // HTTP status.
        Assert.Equal((HttpStatusCode.Unauthorized, "Неверный e-mail или пароль."), (refused.StatusCode, refused.Message));
    }

    [Fact]
    public async Task Duplicate_registration_reaches_the_caller_with_the_server_message()
    {
        await using var server = await StandInServer.StartAsync();
        var client = new AccountApiClient(new HttpClient { BaseAddress = server.BaseAddress });
        await client.RegisterAsync(new AccountCredentials("user@torterel.test", "correct-horse"));

        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            client.RegisterAsync(new AccountCredentials("USER@torterel.test", "another-password")));

        Assert.Equal((HttpStatusCode.Conflict, "Аккаунт с таким e-mail уже существует."), (refused.StatusCode, refused.Message));
    }

    [Fact]
    public async Task Admin_sets_a_role_and_a_user_is_refused_the_account_list()
    {
        await using var server = await StandInServer.StartAsync(new Dictionary<string, string?> { ["Backend:AdminEmails"] = AdminEmail });
        var client = new AccountApiClient(new HttpClient { BaseAddress = server.BaseAddress });
        var admin = await client.RegisterAsync(new AccountCredentials(AdminEmail, "admin-password"));
        var user = await client.RegisterAsync(new AccountCredentials("user@torterel.test", "correct-horse"));

        // The user's token is valid, but its role is not enough. The refusal is therefore 403
        // Forbidden rather than 401.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => client.ListAccountsAsync(user.AccessToken));
        var promoted = await client.SetRoleAsync(admin.AccessToken, user.Profile.Id, AccountRoles.Support);

        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        // The admin's role comes from registration alone. `SetRoleAsync` returns the updated
        // profile with the new role.
        Assert.Equal((AccountRoles.Admin, AccountRoles.Support), (admin.Profile.Role, promoted.Role));
    }
}
