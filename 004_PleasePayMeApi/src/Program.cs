using PleasePayMe.Api.Auth;
using PleasePayMe.Api.Extensions;
using PleasePayMe.Api.Middleware;
using PleasePayMe.Api.Options;
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Infrastructure.Admin;
using PleasePayMe.Infrastructure.Conversation;
using PleasePayMe.Infrastructure.Db;
using PleasePayMe.Infrastructure.Http;
using PleasePayMe.Infrastructure.Stickers;
using PleasePayMe.Infrastructure.Yandex;

var builder = WebApplication.CreateBuilder(args);

// Read eagerly so service registration and CORS can branch on it; falls back to defaults when the
// "App" section is missing.
var appOptions = builder.Configuration.GetSection(AppOptions.SectionName).Get<AppOptions>() ?? new AppOptions();

builder.Services.Configure<AppOptions>(builder.Configuration.GetSection(AppOptions.SectionName));
builder.Services.Configure<YandexDiskSettings>(builder.Configuration.GetSection(YandexDiskSettings.SectionName));

builder.Services.AddPleasePayApi(builder.Configuration);

builder.Services.AddControllers().AddJsonOptions(static o =>
{
    PleasePayMe.Infrastructure.Db.PleasePayJson.ConfigureJsonSerializerOptions(o.JsonSerializerOptions);
});
builder.Services.AddRazorPages();
builder.Services.AddScoped<TelegramInitDataValidator>();
builder.Services.AddScoped<JwtIssuer>();
builder.Services.AddScoped<IYandexOAuthClient, YandexOAuthClient>();
builder.Services.AddPleasePayDb(builder.Configuration);
builder.Services.AddHttpClient<IOfficialApi, OfficialApiClient>()
    .ConfigureHttpClient(c => c.Timeout = TimeSpan.FromSeconds(10));
builder.Services.AddScoped<IConversationLockStore, PgConversationLockStore>();
builder.Services.AddScoped<IExpenseWithReceiptRepository, ExpenseWithReceiptRepository>();
builder.Services.AddScoped<IAdminBudgetReadService, AdminBudgetReadService>();
builder.Services.AddScoped<IStickerAssetResolver, PleasePayStickerAssetResolver>();
// The login flow is registered only when Yandex is fully configured, so resolving it elsewhere
// yields null when it is not.
if (appOptions.IsYandexConfigured)
    builder.Services.AddScoped<IYandexTelegramLoginFlow, YandexTelegramLoginFlow>();
builder.Services.AddAuthentication();
builder.Services.AddAuthorization();

// Comma-separated list; blanks and surrounding spaces are dropped, so "a, ,b" gives two origins.
var origins = appOptions.CorsOrigins.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
builder.Services.AddCors(options =>
{
    options.AddPolicy(Cors.MiniAppPolicy, policy =>
    {
        // A single "*" anywhere in the list opens the policy to every origin and ignores the rest.
        if (origins.Contains("*"))
            policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod();
        else
            policy.WithOrigins(origins).AllowAnyHeader().AllowAnyMethod();
    });
});

var app = builder.Build();

// CORS runs before the exception middleware, so problem responses carry CORS headers too.
app.UseCors(Cors.MiniAppPolicy);
app.UseMiddleware<DomainExceptionMiddleware>();
app.MapGet("/", () => Results.Redirect("/Account/Login"));

app.MapControllers();
app.MapRazorPages();

await app.RunAsync();
