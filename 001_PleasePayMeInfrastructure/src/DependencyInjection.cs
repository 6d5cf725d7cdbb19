/*
 * Registers infrastructure services by binding IBudgetService to BudgetService with a scoped
 * lifetime, so each scope gets one instance, and returns the collection so calls can be chained.
 */
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace PleasePayMe.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // Services
        services.AddScoped<IBudgetService, BudgetService>();
        return services;
    }
}
