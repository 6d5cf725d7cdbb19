using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using PleasePayMe.Api.Auth;
using PleasePayMe.Domain;

namespace PleasePayMe.Api.Pages.Account;

/// <summary>
/// Opened from the bot's login_url with ?token=; sends the browser to Yandex with the token as
/// state and comes back here with code and state to link the Telegram account.
/// </summary>
public sealed class TelegramLoginModel : PageModel
{
    public bool Linked { get; private set; }

    public string Message { get; private set; } = "";

    public async Task<IActionResult> OnGetAsync(string? token, string? code, string? state, CancellationToken ct)
    {
        var flow = HttpContext.RequestServices.GetService<IYandexTelegramLoginFlow>();
        if (flow is null)
        {
            Message = "Вход через Яндекс не настроен.";
            return Page();
        }

        var redirectUri = Url.PageLink("/Account/TelegramLogin")!;
        if (!string.IsNullOrEmpty(code) && !string.IsNullOrEmpty(state))
        {
            try
            {
                await flow.CompleteAsync(code, state, redirectUri, ct);
                Linked = true;
                Message = "Telegram привязан к вашему Яндекс-аккаунту. Вернитесь в бота.";
            }
            catch (Exception ex) when (ex is DomainException or InvalidOperationException)
            {
                Message = ex.Message;
            }

            return Page();
        }

        if (!string.IsNullOrEmpty(token))
            return Redirect(flow.BuildAuthorizeUrl(redirectUri, token));

        Message = "Ссылка для входа недействительна. Откройте новую из Telegram-бота.";
        return Page();
    }
}
