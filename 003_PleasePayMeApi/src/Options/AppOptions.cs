namespace PleasePayMe.Api.Options;

public sealed class AppOptions
{
    public const string SectionName = "App";

    public string BotToken { get; set; } = string.Empty;
    public string ApiToken { get; set; } = string.Empty;
    public string JwtSecret { get; set; } = string.Empty;
    /// <summary>
    /// 604800 s = 7 days.
    /// </summary>
    public int JwtTtlSeconds { get; set; } = 604800;
    /// <summary>
    /// 300 s = 5 minutes.
    /// </summary>
    public int TelegramAuthMaxAgeSeconds { get; set; } = 300;
    /// <summary>
    /// Program reads App:CorsOrigins directly, as a comma-separated list.
    /// </summary>
    public string CorsOrigins { get; set; } = "*";

    /// <summary>
    /// Legacy JWT secret used to verify existing sessions issued before the
    /// env-based JwtSecret was introduced. Verification only — new tokens
    /// always use <see cref="JwtSecret"/>.
    /// </summary>
    public string SessionSecret => "<legacy-session-secret>";
}
