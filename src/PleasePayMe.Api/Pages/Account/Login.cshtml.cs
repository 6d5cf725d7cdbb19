/*
 * Builds the Yandex sign-in link for the login page, or leaves it null when no login flow is
 * registered.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Options;
using PleasePayMe.Api.Auth;
using PleasePayMe.Api.Options;

namespace PleasePayMe.Api.Pages.Account;

public sealed class LoginModel : PageModel
{
    /// <summary>Null when Yandex is not configured.</summary>
    public string? YandexAuthorizeUrl { get; private set; }

    public void OnGet()
    {
        var flow = HttpContext.RequestServices.GetService<IYandexTelegramLoginFlow>();
        var opts = HttpContext.RequestServices.GetRequiredService<IOptions<AppOptions>>().Value;
        // The first resolved redirect URI is used, and a null state leaves the state parameter
        // out.
        YandexAuthorizeUrl = flow?.BuildAuthorizeUrl(opts.ResolvedYandexRedirectUris[0], null);
    }
}
