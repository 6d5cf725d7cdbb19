using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PleasePayMe.Api.Auth;
using PleasePayMe.Api.Contracts;
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Domain;
using PleasePayMe.Infrastructure.Data;

namespace PleasePayMe.Api.Tests;

/// <summary>
/// Yandex sign-in, the bot's internal session and the Telegram link round trip, against the Yandex
/// stand-in.
/// </summary>
public sealed class AuthAndLinkTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// UTC date, so budget dates relative to it cover the day the server sees.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.UtcNow);

    private readonly HttpClient _browser = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>Signs in at the stand-in's authorize page and returns where it sends the browser.</summary>
    private async Task<Uri> SignInAtYandex(string authorizeUrl, string login)
    {
        var res = await _browser.GetAsync($"{authorizeUrl}&login={login}");
        Assert.Equal(HttpStatusCode.Redirect, res.StatusCode);
        return res.Headers.Location!;
    }

    private Task<HttpResponseMessage> Internal(long telegramId, string? key = ApiFactory.ApiToken)
    {
        var client = factory.Anonymous();
        // A null key sends no X-API-KEY header at all.
        if (key is not null)
            client.DefaultRequestHeaders.Add("X-API-KEY", key);
        return client.Post("/api/auth/internal", new InternalAuthIn(telegramId, "Tg", null, "tg_user"));
    }

    private async Task<string> LoginUrl(long telegramId)
    {
        var res = await Internal(telegramId);
        // An unlinked Telegram id gets 401 with code telegram_link_required and the link to open.
        Assert.Equal(HttpStatusCode.Unauthorized, res.StatusCode);
        var body = (await res.Content.ReadFromJsonAsync<TelegramLinkRequiredOut>(ApiFactory.Json))!;
        Assert.Equal("telegram_link_required", body.Code);
        return body.LoginUrl;
    }

    /// <summary>Opens the bot's login_url, signs in as login at Yandex and returns the page's text.</summary>
    private async Task<string> LinkInBrowser(string loginUrl, string login)
    {
        var app = factory.Anonymous();
        var toYandex = await app.GetAsync(loginUrl);
        Assert.Equal(HttpStatusCode.Redirect, toYandex.StatusCode);
        var back = await SignInAtYandex(toYandex.Headers.Location!.ToString(), login);
        return WebUtility.HtmlDecode(await app.GetStringAsync(back));
    }

    [Fact]
    public async Task Yandex_sign_in_gives_a_session_for_the_profile()
    {
        var back = await SignInAtYandex(
            $"{factory.YandexUrl}/authorize?response_type=code&client_id={ApiFactory.YandexClientId}&redirect_uri={ApiFactory.YandexRedirectUri}",
            "alice&first_name=Alice&last_name=Liddell");
        // No state was sent, so code is the last query item and everything after code= is the
        // code.
        var code = back.Query.Split("code=")[1];

        var session = await (await factory.Anonymous().Post("/api/auth/yandex", new YandexLoginIn(code, ApiFactory.YandexRedirectUri))).Read<AuthSessionOut>();
        var again = await factory.Anonymous().Post("/api/auth/yandex", new YandexLoginIn(code, ApiFactory.YandexRedirectUri));

        // The session user is in the Yandex id range above 2^50.
        Assert.True(YandexIdentity.IsYandexUserId(session.User.UserId));
        Assert.Equal(("Alice", "Liddell", "alice"), (session.User.FirstName, session.User.LastName, session.User.Username));
        var app = factory.Anonymous();
        app.DefaultRequestHeaders.Authorization = new("Bearer", session.AccessToken);
        Assert.Equal(session.User.UserId, (await app.Get<AuthUserOut>("/api/me")).UserId);
        Assert.Equal(HttpStatusCode.Unauthorized, again.StatusCode);
    }

    [Fact]
    public async Task Providers_show_the_configured_yandex_client()
    {
        var providers = await factory.Anonymous().Get<AuthProvidersOut>("/api/auth/providers");

        Assert.Equal(new YandexProviderOut(true, ApiFactory.YandexClientId, ApiFactory.YandexRedirectUri), providers.Yandex);
    }

    [Fact]
    public async Task Root_and_login_page_lead_to_yandex()
    {
        var root = await factory.Anonymous().GetAsync("/");
        var login = WebUtility.HtmlDecode(await factory.Anonymous().GetStringAsync("/Account/Login"));

        // The root answers with a redirect to the login page.
        Assert.Equal("/Account/Login", root.Headers.Location!.ToString());
        // The login page escapes the redirect URI and sends no state.
        Assert.Contains($"{factory.YandexUrl}/authorize?response_type=code&client_id={ApiFactory.YandexClientId}&redirect_uri={Uri.EscapeDataString(ApiFactory.YandexRedirectUri)}", login);
    }

    [Fact]
    public async Task Internal_session_needs_the_api_key()
    {
        // Missing key, missing body and wrong key are all refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Internal(401, key: null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.Anonymous().PostAsync("/api/auth/internal", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Internal(401, key: "wrong")).StatusCode);
    }

    [Fact]
    public async Task Link_round_trip_moves_the_telegram_data_to_the_yandex_session()
    {
        const long telegramId = 402;
        var telegram = factory.ClientFor(telegramId);
        // Budget, expense and job are created under the Telegram id before linking.
        var budget = await (await telegram.Post("/api/me/budgets", new BudgetCreateIn(500m, Today.AddDays(5), "tg", Today.AddDays(-1), Select: true))).Read<BudgetStatusOut>();
        await telegram.Post("/api/me/expenses", new ExpenseCreateIn(25m, "чай", null, null));
        await telegram.Post("/api/me/jobs", new JobUpsertIn("tg job", 100m, [5], 0m, "next_business_day", true));

        var loginUrl = await LoginUrl(telegramId);
        // While the challenge is unused, asking again returns the same link.
        Assert.Equal(loginUrl, await LoginUrl(telegramId));
        Assert.Contains("Telegram привязан", await LinkInBrowser(loginUrl, "linked-user"));

        // After linking, the internal sign-in for the Telegram id yields the Yandex user.
        var session = await (await Internal(telegramId)).Read<AuthSessionOut>();
        Assert.True(YandexIdentity.IsYandexUserId(session.User.UserId));
        var web = factory.Anonymous();
        web.DefaultRequestHeaders.Authorization = new("Bearer", session.AccessToken);
        var status = Assert.Single((await web.Get<BudgetsListOut>("/api/me/budgets")).Items);
        // The same budget id is now owned by the Yandex user, with its 25 spent and the selection
        // carried over.
        Assert.Equal((budget.Budget.Id, session.User.UserId, 25m, true), (status.Budget.Id, status.Budget.UserId, status.TotalSpent, status.Selected));
        Assert.Equal("чай", Assert.Single((await web.Get<ExpensesPageOut>("/api/me/expenses")).Items).Note);
        Assert.Equal("tg job", Assert.Single((await web.Get<JobsListOut>("/api/me/jobs")).Items).Name);
        // The Telegram id itself is left with no budgets.
        Assert.Empty((await telegram.Get<BudgetsListOut>("/api/me/budgets")).Items);

        // The same link, signed in as another Yandex login, is refused.
        Assert.Contains("Ссылка уже использована", await LinkInBrowser(loginUrl, "someone-else"));
    }

    [Fact]
    public async Task Expired_and_foreign_tokens_are_refused()
    {
        var loginUrl = await LoginUrl(403);
        using (var scope = factory.Services.CreateScope())
        {
            // Moves this challenge's expiry into the past directly in the database.
            await scope.ServiceProvider.GetRequiredService<AppDbContext>().TelegramLinkChallenges
                .Where(c => c.TelegramUserId == 403)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.ExpiresAt, DateTimeOffset.UtcNow.AddMinutes(-1)));
        }

        Assert.Contains("Ссылка для входа устарела", await LinkInBrowser(loginUrl, "late-user"));
        // A fresh request issues a new token instead of reusing the expired one.
        Assert.NotEqual(loginUrl, await LoginUrl(403));
        // A token that no challenge has is refused as invalid.
        Assert.Contains("Ссылка для входа недействительна", await LinkInBrowser($"/Account/TelegramLogin?token={new string('a', 64)}", "late-user"));
    }

    [Fact]
    public async Task A_yandex_account_links_one_telegram_id()
    {
        Assert.Contains("Telegram привязан", await LinkInBrowser(await LoginUrl(404), "shared"));

        // A second Telegram id is refused the same Yandex login, and it stays unlinked.
        Assert.Contains("Этот Яндекс уже привязан к другому Telegram", await LinkInBrowser(await LoginUrl(405), "shared"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await Internal(405)).StatusCode);
    }

    [Fact]
    public async Task Yandex_and_telegram_ids_keep_to_their_ranges()
    {
        // ToInternalUserId(7) is 2^50 + 7, inside the Yandex range.
        var yandexId = YandexIdentity.ToInternalUserId(7);
        using var scope = factory.Services.CreateScope();
        var links = scope.ServiceProvider.GetRequiredService<ITelegramLinkService>();
        // The challenge is made through the service, bypassing HTTP.
        var token = await links.CreateOrReuseChallengeTokenAsync(406, default);

        // Internal sign-in accepts only Telegram ids and answers a Yandex-range id with a 400
        // problem.
        Assert.Equal("user_id must be a Telegram id", await (await Internal(yandexId)).Problem());
        // Completing with 407, a Telegram-range id, as the Yandex user is refused.
        var telegramAsYandex = await Assert.ThrowsAsync<DomainException>(() => links.CompleteAsync(token, 407, default));
        Assert.StartsWith("Войдите через Яндекс", telegramAsYandex.Message);
    }

    [Fact]
    public void Telegram_login_verifier_checks_hash_and_age()
    {
        const string botToken = "123:bot-token";
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var good = Signed(new() { ["id"] = 42L, ["first_name"] = "Ann", ["auth_date"] = now }, botToken);
        var old = Signed(new() { ["id"] = 42L, ["auth_date"] = now - 600 }, botToken);
        // auth_date as a JSON string checks that the verifier reads a text date; formatted, it
        // gives the same digits, so the hash still matches.
        var oldAsText = Signed(new() { ["id"] = 42L, ["auth_date"] = JsonSerializer.SerializeToElement($"{now - 600}") }, botToken);
        // Copies good's hash, so the changed first_name no longer matches it.
        var tampered = new Dictionary<string, object?>(good) { ["first_name"] = "Eve" };

        // Max age 300 seconds; old and oldAsText are 600 seconds old.
        Assert.Equal("Ann", TelegramLoginVerifier.Verify(good, botToken, 300)["first_name"]);
        Assert.Equal("Telegram login hash mismatch.", Assert.Throws<InvalidOperationException>(() => TelegramLoginVerifier.Verify(tampered, botToken, 300)).Message);
        Assert.Equal("Telegram login data is expired.", Assert.Throws<InvalidOperationException>(() => TelegramLoginVerifier.Verify(old, botToken, 300)).Message);
        Assert.Equal("Telegram login data is expired.", Assert.Throws<InvalidOperationException>(() => TelegramLoginVerifier.Verify(oldAsText, botToken, 300)).Message);
    }

    /// <summary>Signs a payload as Telegram's login widget does.</summary>
    private static Dictionary<string, object?> Signed(Dictionary<string, object?> payload, string botToken)
    {
        // Sorted key=value lines joined by newlines, built before hash is added.
        var check = string.Join("\n", payload.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}={p.Value}"));
        // The HMAC-SHA256 key is the SHA-256 digest of the bot token.
        var hash = HMACSHA256.HashData(SHA256.HashData(Encoding.UTF8.GetBytes(botToken)), Encoding.UTF8.GetBytes(check));
        // Mutates and returns the same dictionary, hash as lowercase hex.
        payload["hash"] = Convert.ToHexString(hash).ToLowerInvariant();
        return payload;
    }
}
