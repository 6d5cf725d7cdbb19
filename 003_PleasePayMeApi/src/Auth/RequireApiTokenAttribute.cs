/*
 * Protects an action with one shared bearer token. Before the action runs, the Bearer value from
 * the Authorization header is compared with the configured ApiToken. A missing header or any
 * mismatch returns 401, and the action is never called.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using PleasePayMe.Application.Configuration;

namespace PleasePayMe.Api.Auth;

public sealed class RequireApiTokenAttribute : Attribute, IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var expected = context.HttpContext.RequestServices.GetRequiredService<ReminderOptions>().ApiToken.Trim();
        // The comparison is exact and case-sensitive once both sides are trimmed.
        if (!TryBearerToken(context.HttpContext, out var provided) || !string.Equals(expected, provided, StringComparison.Ordinal))
        {
            // Setting Result and returning without calling next stops the pipeline at this filter.
            context.Result = new UnauthorizedResult();

            return;
        }

        await next();
    }

    private static bool TryBearerToken(HttpContext http, out string token)
    {
        token = string.Empty;
        var header = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header))
        {
            return false;
        }

        const string prefix = "Bearer ";
        // The prefix match ignores case, so "bearer abc" is accepted. A bare "Bearer" with no
        // trailing space is rejected.
        if (!header.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // For example, "Bearer  abc " yields "abc".
        token = header[prefix.Length..].Trim();

        return true;
    }
}
