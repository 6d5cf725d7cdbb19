using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using PleasePayMe.Api.Options;
using Microsoft.Extensions.Options;

namespace PleasePayMe.Api.Auth;

/// <summary>
/// Проверяет заголовок <c>X-API-KEY</c> (совпадает с API_TOKEN на сервере).
/// </summary>
public sealed class RequireApiTokenAttribute : Attribute, IAsyncActionFilter, IOrderedFilter
{
    /// <summary>
    /// Runs before the framework's model-state filter, so a request without the key is refused
    /// with 401 whatever its body.
    /// </summary>
    public int Order => int.MinValue;

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var expected = context.HttpContext.RequestServices.GetRequiredService<IOptions<AppOptions>>().Value.ApiToken;
        string? provided = null;
        if (context.HttpContext.Request.Headers.TryGetValue("X-API-KEY", out var hv))
        {
            // Only the first header value is compared; ordinal comparison means case matters.
            provided = hv.FirstOrDefault();
        }

        // An unset server token rejects every request, so a missing configuration never opens the
        // endpoint.
        if (string.IsNullOrEmpty(expected) || !string.Equals(provided, expected, StringComparison.Ordinal))
        {
            context.Result = new UnauthorizedObjectResult(new { detail = "Invalid API token." });
            return;
        }

        await next();
    }
}
