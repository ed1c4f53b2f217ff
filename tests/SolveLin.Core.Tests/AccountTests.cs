/*
 * Drives sign-in and session handling against the test server that the WithServer base class
 * supplies, both through the AuthStore state machine and through direct Api calls. After login,
 * restore from the saved token, retry, expiry and logout, the tests check the store's phase and
 * its Offline flag, while TokenStore and Preferences hold what carries over from one store to the
 * next. Failures are checked by the ApiErrorKind they map to. The tests repoint the process-wide
 * RALSARIO_SERVER variable, or call ServerDown, to make the server answer wrongly or not at all.
 */
using SolveLin.Core.Api;
using SolveLin.Core.Storage;
using Xunit;

namespace SolveLin.Core.Tests;

public class AccountTests : WithServer
{
    [Fact]
    public async Task A_verified_account_signs_in_is_restored_from_its_token_and_signs_out()
    {
        await Register("anne@atelier.be");
        var auth = new AuthStore();
        var changes = 0;
        auth.Changed += () => changes++;
        // The address is padded with spaces and Me later reports it without them, so the spaces
        // are dropped before the account is matched.
        await auth.Login(" anne@atelier.be ", "motdepasse");
        Assert.Equal(AuthPhase.SignedIn, auth.Phase);
        Assert.Equal(("Jean Atelier", "Atelier Tuning SRL", "JA"), (auth.User!.FullName, auth.User.Company, auth.User.Initials));
        var token = TokenStore.Read()!;
        Assert.Equal("anne@atelier.be", (await Api.Me(token)).Email);

        // Preferences are reloaded before a second store is built, so Restore works from what was
        // saved rather than from the first store.
        Preferences.Reload();
        var restored = new AuthStore();
        await restored.Restore();
        Assert.Equal((AuthPhase.SignedIn, false), (restored.Phase, restored.Offline));
        Assert.Equal(auth.User.Id, restored.User!.Id);
        var renamed = restored.User;
        renamed.FirstName = "Anne";
        restored.UpdateUser(renamed);

        await restored.Logout();
        Assert.Equal(AuthPhase.SignedOut, restored.Phase);
        Assert.Null(restored.User);
        Assert.Null(TokenStore.Read());
        // The token read before logout is now refused by the server, so Logout ends the session
        // there as well as clearing it locally.
        Assert.Equal(ApiErrorKind.Unauthorized, (await Assert.ThrowsAsync<ApiException>(() => Api.Me(token))).Kind);
        Assert.True(changes > 0);
    }

    [Fact]
    public async Task Wrong_password_unverified_email_invalid_form_and_unknown_ids_give_their_kinds()
    {
        await Register("bea@atelier.be", verify: false);
        var unverified = await Assert.ThrowsAsync<ApiException>(() => Api.Login("bea@atelier.be", "motdepasse", "test"));
        Assert.Equal(ApiErrorKind.Unverified, unverified.Kind);
        // Fetching the returned link verifies the account, and after that a second resend returns
        // no link.
        var resent = await Api.ResendVerification("bea@atelier.be");
        (await Http.GetAsync(resent.DevLink)).EnsureSuccessStatusCode();
        Assert.Null((await Api.ResendVerification("bea@atelier.be")).DevLink);
        Assert.NotEmpty((await Api.ForgotPassword("nobody@atelier.be")).Message);

        var wrong = await Assert.ThrowsAsync<ApiException>(() => Api.Login("bea@atelier.be", "autre-chose", "test"));
        Assert.Equal(ApiErrorKind.Unauthorized, wrong.Kind);
        Assert.Equal(ApiErrorKind.Unauthorized, (await Assert.ThrowsAsync<ApiException>(() => Api.Me("inconnu"))).Kind);

        var invalid = await Assert.ThrowsAsync<ApiException>(() => Api.Register(new Registration { FirstName = "X", Email = "bea@atelier.be", Password = "court" }));
        Assert.Equal(ApiErrorKind.Validation, invalid.Kind);
        // FirstName "X" passes, while the missing company and last name, the short password and
        // the email are reported, keyed by their field names.
        Assert.Equal(new[] { "company", "email", "lastName", "password" }, invalid.Fields.Keys.Order());

        var token = (await Api.Login("bea@atelier.be", "motdepasse", "test")).token;
        var missing = await Assert.ThrowsAsync<ApiException>(() => Api.QuoteLink("NOPE", token));
        Assert.Equal(ApiErrorKind.Server, missing.Kind);

        // Every path of this address lands on the verification page, which answers plain text.
        Environment.SetEnvironmentVariable("RALSARIO_SERVER", resent.DevLink + "?page=");
        // The call reaches a server but cannot read its answer, which gives InvalidResponse; after
        // ServerDown nothing answers, so the kind becomes Network.
        Assert.Equal(ApiErrorKind.InvalidResponse, (await Assert.ThrowsAsync<ApiException>(() => Api.Me(token))).Kind);
        ServerDown();
        Assert.Equal(ApiErrorKind.Network, (await Assert.ThrowsAsync<ApiException>(() => Api.Me(token))).Kind);
    }

    [Fact]
    public async Task A_cached_account_stays_signed_in_offline_until_the_server_answers()
    {
        await Register("carl@atelier.be");
        await new AuthStore().Login("carl@atelier.be", "motdepasse");
        var token = TokenStore.Read();

        ServerDown();
        var auth = new AuthStore();
        await auth.Restore();
        // With the server down, Restore keeps the saved account signed in from its cached user and
        // flags it Offline; Retry stays offline until the server answers.
        Assert.Equal((AuthPhase.SignedIn, true, "carl@atelier.be"), (auth.Phase, auth.Offline, auth.User!.Email));
        await auth.Retry();
        Assert.True(auth.Offline);

        Environment.SetEnvironmentVariable("RALSARIO_SERVER", Url);
        await auth.Retry();
        Assert.Equal((AuthPhase.SignedIn, false), (auth.Phase, auth.Offline));

        // SessionExpired signs out at once and deletes the saved token; after that, Restore stays
        // signed out even with no server to ask.
        auth.SessionExpired();
        Assert.Equal(AuthPhase.SignedOut, auth.Phase);
        Assert.Null(TokenStore.Read());

        ServerDown();
        var signedOut = new AuthStore();
        await signedOut.Restore();
        Assert.Equal(AuthPhase.SignedOut, signedOut.Phase);
    }

    [Fact]
    public async Task Local_mode_skips_the_token_until_it_is_left()
    {
        var token = await SignedIn();
        TokenStore.Save(token);
        var auth = new AuthStore();
        // Local mode outlives the store: after Reload, a new store restores into Local with no
        // user, even though a token is saved.
        auth.StartLocal();
        Preferences.Reload();
        var restored = new AuthStore();
        await restored.Restore();
        Assert.Equal((AuthPhase.Local, null), (restored.Phase, restored.User));

        // Leaving local mode signs out and sets CameFromLocal, but the token is still saved, so
        // the next Restore signs in with it.
        restored.LeaveLocal();
        Assert.Equal((AuthPhase.SignedOut, true), (restored.Phase, restored.CameFromLocal));
        await restored.Restore();
        Assert.Equal(AuthPhase.SignedIn, restored.Phase);
    }

    [Fact]
    public void The_server_address_comes_from_the_environment_then_the_preferences()
    {
        // The base class points RALSARIO_SERVER at the test server, and that variable comes before
        // the default address and the preferences.
        Assert.Equal(Url, ApiClient.Server);
        Assert.Equal(Url + "/api/app/me", ApiClient.WebUrl("/api/app/me"));
        Environment.SetEnvironmentVariable("RALSARIO_SERVER", null);
        Assert.Equal(ApiClient.DefaultServer, ApiClient.Server);
        // The setter trims the spaces and the trailing slash, and it stores the address in the
        // preferences, where it survives Reload.
        ApiClient.Server = " http://127.0.0.1:5080/ ";
        Preferences.Reload();
        Assert.Equal("http://127.0.0.1:5080", ApiClient.Server);
        // Setting the default address removes the stored key instead of writing it.
        ApiClient.Server = ApiClient.DefaultServer;
        Assert.Null(Preferences.GetString("espacePro.server"));
    }
}
