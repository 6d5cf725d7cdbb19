using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Application.Users;
using PleasePayMe.Infrastructure.Persistence;
using PleasePayMe.Infrastructure.Persistence.Repositories;
using PleasePayMe.Infrastructure.Services;
using PleasePayMe.Infrastructure.Users;

namespace PleasePayMe.Infrastructure;

/// <summary>
/// Registers the persistence layer and the services built on it; the caller provides configuration,
/// but nothing here reads it.
/// </summary>
public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // Every service below takes this context, so all of them share one context and one change
        // tracker per scope.
        services.AddDbContext<ApplicationDbContext>();

        services.AddScoped<IUserRepository, UserRepository>();
        services.AddScoped<IBudgetService, BudgetService>();
        services.AddScoped<IJobService, JobService>();
        services.AddScoped<IUnitOfWork, EfUnitOfWork>();
        return services;
    }
}
