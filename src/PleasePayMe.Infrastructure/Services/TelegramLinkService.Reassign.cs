using Microsoft.EntityFrameworkCore;
using PleasePayMe.Domain.Entities;

namespace PleasePayMe.Infrastructure.Services;

public sealed partial class TelegramLinkService
{
    /// <summary>
    /// Moves the Telegram user's budgets, expenses, jobs and budget selection to the Yandex user.
    /// Runs inside the caller's transaction; the user rows are saved by the caller's SaveChanges.
    /// </summary>
    private async Task ReassignTelegramDataAsync(long telegramId, long yandexUserId, CancellationToken ct)
    {
        await db.Budgets.Where(b => b.UserId == telegramId)
            .ExecuteUpdateAsync(s => s.SetProperty(b => b.UserId, yandexUserId), ct);
        await db.Expenses.Where(e => e.UserId == telegramId)
            .ExecuteUpdateAsync(s => s.SetProperty(e => e.UserId, yandexUserId), ct);
        await db.Jobs.Where(j => j.UserId == telegramId)
            .ExecuteUpdateAsync(s => s.SetProperty(j => j.UserId, yandexUserId), ct);

        var telegramUser = await db.Users.FirstOrDefaultAsync(u => u.UserId == telegramId, ct);
        if (telegramUser?.SelectedBudgetId is null)
            return;

        var yandexUser = await db.Users.FirstOrDefaultAsync(u => u.UserId == yandexUserId, ct);
        if (yandexUser is null)
        {
            yandexUser = new User { UserId = yandexUserId };
            db.Users.Add(yandexUser);
        }

        yandexUser.SelectedBudgetId = telegramUser.SelectedBudgetId;
        telegramUser.SelectedBudgetId = null;
    }
}
