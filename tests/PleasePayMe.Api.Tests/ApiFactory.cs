using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using PleasePayMe.Api.Auth;
using PleasePayMe.Infrastructure.Data;
using YandexOAuth;

namespace PleasePayMe.Api.Tests;

/// <summary>
/// The real program on its own fresh PostgreSQL database, with the Yandex stand-in started on
/// 127.0.0.1. PLEASEPAYME_TEST_DB overrides the server part of the connection string.
/// </summary>
public sealed class ApiFactory : WebApplicationFactory<Program>, IAsyncLifetime
{
    /// <summary>
    /// Sent as X-API-KEY by Admin and by the bot's internal sign-in in the tests.
    /// </summary>
    public const string ApiToken = "test-api-token";
    public const string YandexClientId = "test-client";
    /// <summary>
    /// The providers endpoint and the login page's authorize link must both echo this value back.
    /// </summary>
    public const string YandexRedirectUri = "http://127.0.0.1:5173/login";

    /// <summary>
    /// Web defaults plus snake_case_lower names, matching the JSON the program speaks.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>
    /// A new Guid per factory gives each test class its own database; PLEASEPAYME_TEST_DB replaces
    /// the host, port and credentials but keeps that database name.
    /// </summary>
    private readonly string _connectionString =
        (Environment.GetEnvironmentVariable("PLEASEPAYME_TEST_DB")
         ?? "Host=127.0.0.1;Port=5432;Username=pleasepayme;Password=pleasepayme")
        + $";Database=ppm_test_{Guid.NewGuid():N}";

    private WebApplication? _yandex;

    public string YandexUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _yandex = YandexOAuthServer.Build(
            ["--urls=http://127.0.0.1:0", $"--ClientId={YandexClientId}", "--ClientSecret=test-secret"]);
        await _yandex.StartAsync();
        // The real address with the chosen port is known only after StartAsync.
        YandexUrl = _yandex.Urls.First();
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Default", _connectionString);
        builder.UseSetting("App:ApiToken", ApiToken);
        builder.UseSetting("App:JwtSecret", "test-jwt-secret-0123456789abcdef0123456789");
        builder.UseSetting("App:YandexClientId", YandexClientId);
        builder.UseSetting("App:YandexClientSecret", "test-secret");
        builder.UseSetting("App:YandexRedirectUri", YandexRedirectUri);
        builder.UseSetting("App:YandexOAuthBaseUrl", YandexUrl);
        builder.UseSetting("App:YandexLoginBaseUrl", YandexUrl);
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        using (var scope = Services.CreateScope())
        {
            // Drops the per-factory database so runs leave nothing behind.
            await scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureDeletedAsync();
        }

        // Set in InitializeAsync, which xUnit runs before any test.
        await _yandex!.DisposeAsync();
    }

    /// <summary>A client signed in as userId with a token from the program's JwtTokenService.</summary>
    public HttpClient ClientFor(long userId, string? firstName = null, string? lastName = null, string? username = null)
    {
        var client = Anonymous();
        using var scope = Services.CreateScope();
        // The token comes from the program's own signer, so it carries the user_id claim that the
        // bearer setup validates.
        var token = scope.ServiceProvider.GetRequiredService<JwtTokenService>()
            .CreateAccessToken(userId, firstName, lastName, username);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// Redirects are off so tests can assert on the Redirect status and read Location.
    /// </summary>
    public HttpClient Anonymous() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public HttpClient Admin()
    {
        var client = Anonymous();
        client.DefaultRequestHeaders.Add("X-API-KEY", ApiToken);
        return client;
    }
}

public static class HttpJson
{
    public static Task<HttpResponseMessage> Post(this HttpClient client, string url, object body) =>
        client.PostAsJsonAsync(url, body, ApiFactory.Json);

    public static Task<HttpResponseMessage> Put(this HttpClient client, string url, object body) =>
        client.PutAsJsonAsync(url, body, ApiFactory.Json);

    public static async Task<T> Read<T>(this HttpResponseMessage response)
    {
        // On failure the message shows the status code and the server's body.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return (await response.Content.ReadFromJsonAsync<T>(ApiFactory.Json))!;
    }

    public static async Task<T> Get<T>(this HttpClient client, string url) => await (await client.GetAsync(url)).Read<T>();

    /// <summary>The middleware's problem detail for a refused request.</summary>
    public static async Task<string> Problem(this HttpResponseMessage response)
    {
        // Only a 400 counts as a refusal here; its detail text is returned for comparison.
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("detail").GetString()!;
    }
}
