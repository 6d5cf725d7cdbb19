using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Infrastructure.Data;
using PleasePayMe.Infrastructure.Services;

namespace PleasePayMe.Infrastructure;

/// <summary>
/// Registers the persistence layer and the services built on it; the database is PostgreSQL at the
/// configuration's ConnectionStrings:Default.
/// </summary>
public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // Every service below takes this context, so all of them share one context and one change
        // tracker per scope.
        services.AddDbContext<AppDbContext>(o => o.UseNpgsql(configuration.GetConnectionString("Default")));

        services.AddScoped<IBudgetService, BudgetService>();
        services.AddScoped<IJobService, JobService>();
        services.AddScoped<ITelegramLinkService, TelegramLinkService>();
        return services;
    }
}
