/*
 * Drives the account pages of the shared AccountServer through a Browser: registering with the
 * invitation key, signing out and in, refused sign-ins, two-factor sign-in with authenticator and
 * recovery codes, and a password reset through the mailed link. RegisterAsync creates an account
 * in a throwaway browser, SignInAsync posts the login form, and SignOutAsync and
 * AssertSignedInAsync check the state through the home page. All tests in the class share one
 * server, so each test uses its own email address.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Cyrerix.Tests.Account;

/// <summary>
/// xUnit builds one AccountServer for the whole class, so accounts made by one test stay in the
/// database the others use.
/// </summary>
public sealed class SignInTests(AccountServer app) : IClassFixture<AccountServer>
{
    private const string Password = "Passw0rd!-first";

    private Browser NewBrowser() => new(app.Server.Url);

    /// <summary>
    /// The same Password fills both password fields, so only the email and the invitation key
    /// decide the outcome.
    /// </summary>
    private static (string, string)[] RegisterFields(string email, string key) =>
        [("Email", email), ("Password", Password), ("ConfirmPassword", Password), ("InvitationKey", key)];

    private async Task RegisterAsync(string email)
    {
        using var b = NewBrowser();
        // A redirect to "/" is how a successful registration shows here; a refused one re-renders
        // the form with no Location.
        Assert.Equal("/", (await b.SubmitAsync("/Account/Register", RegisterFields(email, AccountServer.InvitationKey))).Location);
    }

    /// <summary>
    /// Website defaults to empty; WrongPasswordEmptyFieldAndFilledDecoyAreRefused shows that a
    /// filled Website is refused even with the right password.
    /// </summary>
    private static Task<Browser.Page> SignInAsync(Browser b, string email, string password, string website = "") =>
        b.SubmitAsync("/Account/Login", ("Email", email), ("Password", password), ("Website", website));

    private static async Task SignOutAsync(Browser b)
    {
        var home = await b.GetAsync("/");
        // The logout form is posted from the home page, so this only works while the browser is
        // signed in.
        Assert.Equal("/Account/Login", (await b.PostAsync(home, "Account/Logout")).Location);
        // StartsWith rather than Equal lets the redirect to the login page carry a query string.
        Assert.StartsWith("/Account/Login", (await b.GetAsync("/")).Location);
    }

    private static async Task AssertSignedInAsync(Browser b)
    {
        var home = await b.GetAsync("/");
        // A signed-in home page renders with status 200 and shows the logout form.
        Assert.Equal(HttpStatusCode.OK, home.Status);
        Assert.Contains("action=\"Account/Logout\"", home.Html);
    }

    /// <summary>RFC 6238: HMAC-SHA1 over the 30 s step count, 6 digits, from the base32 key the page shows.</summary>
    private static string Totp(string key, int stepOffset)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in key.Replace(" ", "").ToUpperInvariant())
        {
            // Each base32 character adds 5 bits; the 0xFFF mask keeps 12 bits, enough for at most
            // 7 pending bits plus 5 new ones.
            buffer = (buffer << 5 | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c)) & 0xFFF;
            // Once 8 or more bits are pending, the top 8 of them become a byte. For example, after
            // two characters 10 bits are pending, buffer >> 2 is written, and 2 bits remain.
            if ((bits += 5) >= 8) bytes.Add((byte)(buffer >> (bits -= 8)));
        }
        var counter = new byte[8];
        // Unix seconds divided by 30 give the current step; stepOffset 1 gives the next one, and
        // the 8-byte counter is big-endian.
        BinaryPrimitives.WriteInt64BigEndian(counter, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30 + stepOffset);
        var h = HMACSHA1.HashData(bytes.ToArray(), counter);
        // The low 4 bits of the last hash byte pick an offset from 0 to 15, so h[o + 3] stays
        // within the 20-byte SHA-1 hash.
        var o = h[^1] & 0xf;
        // The top bit of the 31-bit value is cleared, and the remainder mod 1,000,000 is padded to
        // six digits, so 42 becomes "000042".
        return ((h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3]) % 1_000_000 is var n ? n.ToString("D6") : "";
    }

    [Fact]
    public async Task RegisterWithTheInvitationKeyThenSignOutAndIn()
    {
        using var b = NewBrowser();
        var refused = await b.SubmitAsync("/Account/Register", RegisterFields("first@example.com", "not-the-invitation-key"));
        // A refused registration stays on the page, so there is no redirect.
        Assert.Null(refused.Location);
        Assert.Contains("Invalid invitation key.", refused.Text);

        // The re-rendered form is posted again with the right key, as a person would correct it.
        Assert.Equal("/", (await b.PostAsync(refused, "/Account/Register", RegisterFields("first@example.com", AccountServer.InvitationKey))).Location);
        await AssertSignedInAsync(b);

        await SignOutAsync(b);
        Assert.Equal("/", (await SignInAsync(b, "first@example.com", Password)).Location);
        await AssertSignedInAsync(b);
    }

    [Fact]
    public async Task WrongPasswordEmptyFieldAndFilledDecoyAreRefused()
    {
        await RegisterAsync("refused@example.com");
        using var b = NewBrowser();

        var wrong = await SignInAsync(b, "refused@example.com", "Wrong-passw0rd!");
        Assert.Contains("Invalid email or password.", wrong.Text);
        var empty = await SignInAsync(b, "refused@example.com", "");
        Assert.Contains("The Password field is required.", empty.Text);
        var bot = await SignInAsync(b, "refused@example.com", Password, website: "http://spam.example");
        Assert.Contains("We couldn't verify this sign-in. Please try again.", bot.Text);

        // None of the three attempts redirects, and the browser is still signed out afterwards.
        Assert.All([wrong, empty, bot], p => Assert.Null(p.Location));
        Assert.StartsWith("/Account/Login", (await b.GetAsync("/")).Location);
    }

    [Fact]
    public async Task TwoFactorSignInWithTheAuthenticatorAndAOneTimeRecoveryCode()
    {
        const string email = "twofactor@example.com";
        await RegisterAsync(email);
        using var b = NewBrowser();
        Assert.Equal("/", (await SignInAsync(b, email, Password)).Location);

        var enable = await b.GetAsync("/Account/EnableAuthenticator");
        // The key is read from the text of the element labelled "Authenticator key"; Totp strips
        // its spaces.
        var key = Regex.Match(enable.Html, "aria-label=\"Authenticator key\"[^>]*>([^<]+)<").Groups[1].Value;
        var enabled = await b.PostAsync(enable, "/Account/EnableAuthenticator", ("Code", Totp(key, 0)));
        Assert.Equal("/Account/ShowRecoveryCodes", enabled.Location);
        var codes = Regex.Matches((await b.GetAsync(enabled.Location!)).Html, "<li[^>]*>([^<]+)</li>").Select(m => m.Groups[1].Value.Trim()).ToList();
        // Eight recovery codes are expected, each read from the text of an li element.
        Assert.Equal(8, codes.Count);

        // The password alone now leads to the second step; the next step's code is inside the accepted window.
        await SignOutAsync(b);
        var second = (await SignInAsync(b, email, Password)).Location!;
        Assert.StartsWith("/Account/LoginWith2fa", second);
        // A five-digit code cannot match any six-digit TOTP, so the code is refused.
        Assert.Contains("Invalid authentication code.", (await b.SubmitAsync(second, ("TwoFactorCode", "12345"))).Text);
        Assert.Equal("/", (await b.SubmitAsync(second, ("TwoFactorCode", Totp(key, 1)))).Location);
        await AssertSignedInAsync(b);

        await SignOutAsync(b);
        Assert.StartsWith("/Account/LoginWith2fa", (await SignInAsync(b, email, Password)).Location);
        Assert.Equal("/", (await b.SubmitAsync("/Account/LoginWithRecoveryCode", ("RecoveryCode", codes[0]))).Location);
        await AssertSignedInAsync(b);

        await SignOutAsync(b);
        Assert.StartsWith("/Account/LoginWith2fa", (await SignInAsync(b, email, Password)).Location);
        // codes[0] was used in the previous sign-in, so the same code is refused here.
        var reused = await b.SubmitAsync("/Account/LoginWithRecoveryCode", ("RecoveryCode", codes[0]));
        Assert.Null(reused.Location);
        Assert.Contains("Invalid recovery code.", reused.Text);
    }

    [Fact]
    public async Task TheMailedResetLinkSetsANewPassword()
    {
        const string email = "reset@example.com", newPassword = "N3w-Passw0rd!";
        await RegisterAsync(email);
        using var b = NewBrowser();

        Assert.Contains("a reset link has been sent", (await b.SubmitAsync("/Account/ForgotPassword", ("Email", email))).Text);
        var mail = await app.Mail.NextToAsync(email);
        // The href sits in HTML, so entities such as &amp; between query parameters are decoded
        // before the link is used.
        var link = WebUtility.HtmlDecode(Regex.Match(mail.HtmlBody, "href=\"([^\"]*/Account/ResetPassword\\?[^\"]*)\"").Groups[1].Value);
        Assert.StartsWith(AccountServer.MailBase + "/Account/ResetPassword?", link);

        // The link is built on AccountServer.MailBase, so only its path and query are posted to
        // the test server.
        var done = await b.SubmitAsync(new Uri(link).PathAndQuery, ("Password", newPassword), ("ConfirmPassword", newPassword));
        Assert.Contains("Your password has been updated successfully.", done.Text);

        // After the reset, the old password no longer works.
        Assert.Contains("Invalid email or password.", (await SignInAsync(b, email, Password)).Text);
        Assert.Equal("/", (await SignInAsync(b, email, newPassword)).Location);
        await AssertSignedInAsync(b);
    }
}
