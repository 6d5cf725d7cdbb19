/*
 * Configures and starts the web host: controllers with snake_case JSON, App options, CORS from a
 * comma-separated origin list, and the application layer. Its middleware order puts
 * DomainExceptionMiddleware around CORS, authentication, authorization and the endpoints. In
 * Development it applies database migrations before serving.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PleasePayMe.Api.Mapping;
using PleasePayMe.Api.Options;
using PleasePayMe.Api.Middleware;
using PleasePayMe.Api.Auth;
using PleasePayMe.Api.Contracts;
using PleasePayMe.Application;
using PleasePayMe.Domain.Entities;
using PleasePayMe.Domain.Errors;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers()
    .AddJsonOptions(o =>
    {
        // Property names are snake_case in both requests and responses, for example AccessToken
        // becomes access_token.
        o.JsonSerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower;
    });

builder.Services.Configure<AppOptions>(builder.Configuration.GetSection(AppOptions.SectionName));
var appOptions = builder.Configuration.GetSection(AppOptions.SectionName).Get<AppOptions>() ?? new AppOptions();

// A value of "a.com, ,b.com" becomes two origins after trimming and dropping empty entries; when
// the setting is absent the list is a single "*".
var origins = builder.Configuration["App:CorsOrigins"]?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
              ?? ["*"];
builder.Services.AddCors(options =>
{
    options.AddDefaultPolicy(policy =>
    {
        policy.WithOrigins(origins).AllowAnyHeader().AllowAnyMethod();
    });
});

builder.Services.AddAuthorization();

// Application layer
builder.Services.Configure<UsageLimitsOptions>(builder.Configuration.GetSection(UsageLimitsOptions.SectionName));
builder.Services.AddApplication(builder.Configuration);

var app = builder.Build();
// Registered first so it catches domain exceptions thrown later in the pipeline, controllers
// included.
app.UseMiddleware<DomainExceptionMiddleware>();
app.UseCors();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapGet("/health", () => Results.Ok());

// DB init — в Development накатываем схему при старте.
// В production сюда просто не ходим (IsDevelopment == false).
if (app.Environment.IsDevelopment())
{
    using var scope = app.Services.CreateScope();
    var db = scope.ServiceProvider.GetRequiredService<PleasePayMe.Infrastructure.Persistence.AppDbContext>();
    await db.Database.MigrateAsync();
}

app.Run();
