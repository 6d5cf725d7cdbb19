/*
 * Builds and starts the web host. Settings are read once from the App section for startup choices
 * and also registered as options for runtime use. Services and CORS are then set up and the
 * database schema is ensured. CORS, the domain exception middleware, controllers and Razor Pages
 * are mapped before the app runs.
 */
using PleasePayMe.Api.Auth;
using PleasePayMe.Api.Extensions;
using PleasePayMe.Api.Middleware;
using PleasePayMe.Api.Options;
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Infrastructure;
using PleasePayMe.Infrastructure.Admin;
using PleasePayMe.Infrastructure.Data;
using PleasePayMe.Infrastructure.Db;

var builder = WebApplication.CreateBuilder(args);

// Bound eagerly because the Yandex flow registration and the CORS origins below are decided at
// startup; a missing section falls back to the defaults.
var appOptions = builder.Configuration.GetSection(AppOptions.SectionName).Get<AppOptions>() ?? new AppOptions();

builder.Services.Configure<AppOptions>(builder.Configuration.GetSection(AppOptions.SectionName));

builder.Services.AddPleasePayApi(builder.Configuration);

builder.Services.AddControllers().AddJsonOptions(static o =>
{
    PleasePayJson.ConfigureJsonSerializerOptions(o.JsonSerializerOptions);
});
builder.Services.AddRazorPages();
builder.Services.AddScoped<JwtTokenService>();
builder.Services.AddHttpClient<IYandexOAuthClient, YandexOAuthClient>();
builder.Services.AddInfrastructure(builder.Configuration);
builder.Services.AddScoped<IAdminBudgetReadService, AdminBudgetReadService>();
// Leaving the flow unregistered is what AuthController reads as Yandex not being configured.
if (appOptions.IsYandexConfigured)
    builder.Services.AddScoped<IYandexTelegramLoginFlow, YandexTelegramLoginFlow>();
builder.Services.AddAuthentication();
builder.Services.AddAuthorization();

var origins = appOptions.CorsOrigins.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
builder.Services.AddCors(options =>
{
    options.AddPolicy(Cors.MiniAppPolicy, policy =>
    {
        // A "*" anywhere in the list allows any origin and ignores the other entries.
        if (origins.Contains("*"))
            policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod();
        else
            policy.WithOrigins(origins).AllowAnyHeader().AllowAnyMethod();
    });
});

var app = builder.Build();

// The schema is created when the database has none; there are no migrations.
using (var scope = app.Services.CreateScope())
{
    await scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreatedAsync();
}

app.UseCors(Cors.MiniAppPolicy);
// Added before the controllers are mapped, so domain exceptions from their actions are caught
// here.
app.UseMiddleware<DomainExceptionMiddleware>();
app.MapGet("/", () => Results.Redirect("/Account/Login"));

app.MapControllers();
app.MapRazorPages();

await app.RunAsync();
