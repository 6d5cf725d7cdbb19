/*
 * Answers budget and expense requests for one user by reading and writing budgets, expenses and
 * user rows through the EF Core context. Most requests first pick a budget with
 * ResolveBudgetAsync: an explicit id, else the user's selected budget, else the user's newest
 * budget, with active budgets first. The selected budget is stored on the user row as
 * SelectedBudgetId, and every change of selection goes through SetSelectedAsync. Most methods that
 * change or read a single budget end by calling BuildStatusAsync, which recomputes totals and
 * today's allowance from the expense rows.
 */
using Microsoft.EntityFrameworkCore;
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Application.Contracts;
using PleasePayMe.Domain;
using PleasePayMe.Domain.Entities;
using PleasePayMe.Infrastructure.Data;

namespace PleasePayMe.Infrastructure.Services;

public sealed class BudgetService : IBudgetService
{
    private AppDbContext Db { get; }

    public BudgetService(AppDbContext db) => Db = db;

    /// <summary>
    /// Page size used by PageExpensesAsync when the caller passes a size below 1.
    /// </summary>
    private const int DefaultPageSize = 8;

    public async Task<IReadOnlyList<BudgetStatusDto>> ListUserStatusesAsync(long userId, CancellationToken ct)
    {
        // Active budgets come first, then newer ones by descending Id, so the list matches the
        // order that the fallback in ResolveBudgetAsync prefers.
        var budgets = await Db.Budgets
            .AsNoTracking()
            .Where(b => b.UserId == userId)
            .OrderByDescending(b => b.IsActive)
            .ThenByDescending(b => b.Id)
            .ToListAsync(ct);
        var selectedId = await GetSelectedBudgetIdAsync(userId, ct);
        var result = new List<BudgetStatusDto>(budgets.Count);
        foreach (var budget in budgets)
        {
            // Each budget costs two sum queries inside BuildStatusAsync, so the work grows with
            // the number of budgets the user has.
            result.Add(await BuildStatusAsync(budget, selectedId == budget.Id, ct));
        }

        return result;
    }

    public async Task<IReadOnlyList<BudgetStatusDto>> ListAllStatusesAsync(CancellationToken ct)
    {
        var budgets = await Db.Budgets
            .AsNoTracking()
            .OrderBy(b => b.UserId)
            .ThenByDescending(b => b.IsActive)
            .ThenByDescending(b => b.Id)
            .ToListAsync(ct);
        var result = new List<BudgetStatusDto>(budgets.Count);
        foreach (var budget in budgets)
        {
            // Budgets of all users are listed, so no per-user selection applies and every status
            // is built as not selected.
            result.Add(await BuildStatusAsync(budget, false, ct));
        }

        return result;
    }

    public async Task<BudgetStatusDto> GetStatusAsync(long userId, long? budgetId, CancellationToken ct)
    {
        // With no budgetId this returns the selected or fallback budget, so it throws only when
        // the user has no matching budget at all.
        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: false, ct)
            ?? throw new DomainException("Сначала задай бюджет: /budget");
        var selectedId = await GetSelectedBudgetIdAsync(userId, ct);
        return await BuildStatusAsync(budget, selectedId == budget.Id, ct);
    }

    public async Task<BudgetStatusDto> CreateBudgetAsync(
        long userId,
        decimal totalAmount,
        DateOnly endDate,
        string name,
        bool isActive,
        bool select,
        DateOnly? startDate,
        CancellationToken ct)
    {
        // The start date defaults to today's UTC date, and the end-date check below compares
        // against that default.
        var start = startDate ?? DateOnly.FromDateTime(DateTime.UtcNow);
        if (endDate < start)
        {
            throw new DomainException("Дата окончания не может быть раньше даты начала");
        }

        if (totalAmount <= 0)
        {
            throw new DomainException("Сумма бюджета должна быть больше нуля");
        }

        // Makes sure the user row exists before the budget is stored under that user id.
        await EnsureUserAsync(userId, ct);

        var budget = new Budget
        {
            UserId = userId,
            Name = string.IsNullOrWhiteSpace(name) ? "Бюджет" : name.Trim(),
            TotalAmount = totalAmount,
            StartDate = start,
            EndDate = endDate,
            IsActive = isActive
        };

        Db.Budgets.Add(budget);
        // Saving here assigns budget.Id, which SetSelectedAsync and BuildStatusAsync both need.
        await Db.SaveChangesAsync(ct);

        if (select)
        {
            await SetSelectedAsync(userId, budget.Id, ct);
        }

        return await BuildStatusAsync(budget, select, ct);
    }

    public async Task<BudgetStatusDto> UpdateBudgetAsync(
        long userId,
        long budgetId,
        string? name,
        decimal? totalAmount,
        DateOnly? endDate,
        DateOnly? startDate,
        bool resetExpenses,
        CancellationToken ct)
    {
        var budget = await Db.Budgets.FirstOrDefaultAsync(b => b.Id == budgetId && b.UserId == userId, ct)
            ?? throw new DomainException("Бюджет не найден");

        // Validation merges the new values with the stored ones, so moving only the start past the
        // existing end date is rejected too.
        var nextStart = startDate ?? budget.StartDate;
        var nextEnd = endDate ?? budget.EndDate;
        if (nextEnd < nextStart)
        {
            throw new DomainException("Дата окончания не может быть раньше даты начала");
        }

        // The pattern is false for null, so only a supplied amount of zero or less is rejected.
        if (totalAmount is <= 0)
        {
            throw new DomainException("Сумма бюджета должна быть больше нуля");
        }

        if (resetExpenses)
        {
            // ExecuteDeleteAsync runs its DELETE right away as a separate statement, not as part
            // of the SaveChangesAsync below, so the expenses are removed even if the later save
            // fails.
            await Db.Expenses.Where(e => e.BudgetId == budgetId).ExecuteDeleteAsync(ct);
        }

        if (name is not null)
        {
            // A non-null but blank name resets the name to the default rather than keeping the old
            // one.
            budget.Name = string.IsNullOrWhiteSpace(name) ? "Бюджет" : name.Trim();
        }

        if (totalAmount.HasValue)
        {
            budget.TotalAmount = totalAmount.Value;
        }

        if (startDate.HasValue)
        {
            budget.StartDate = startDate.Value;
        }

        if (endDate.HasValue)
        {
            budget.EndDate = endDate.Value;
        }

        await Db.SaveChangesAsync(ct);
        var selectedId = await GetSelectedBudgetIdAsync(userId, ct);
        return await BuildStatusAsync(budget, selectedId == budget.Id, ct);
    }

    public async Task<BudgetStatusDto> SetBudgetActiveAsync(long userId, long budgetId, bool isActive, CancellationToken ct)
    {
        var budget = await Db.Budgets.FirstOrDefaultAsync(b => b.Id == budgetId && b.UserId == userId, ct)
            ?? throw new DomainException("Бюджет не найден");
        budget.IsActive = isActive;
        await Db.SaveChangesAsync(ct);

        // If selected budget was deactivated, switch selection to another active one (if exists).
        var selectedId = await GetSelectedBudgetIdAsync(userId, ct);
        // Only deactivating the currently selected budget moves the selection; the newest active
        // budget is picked, and if none is left the selection is cleared to null.
        if (!isActive && selectedId == budgetId)
        {
            var next = await Db.Budgets
                .AsNoTracking()
                .Where(b => b.UserId == userId && b.IsActive)
                .OrderByDescending(b => b.Id)
                .Select(b => (long?)b.Id)
                .FirstOrDefaultAsync(ct);
            await SetSelectedAsync(userId, next, ct);
            selectedId = next;
        }

        return await BuildStatusAsync(budget, selectedId == budget.Id, ct);
    }

    public async Task DeleteBudgetAsync(long userId, long budgetId, CancellationToken ct)
    {
        var budget = await Db.Budgets.FirstOrDefaultAsync(b => b.Id == budgetId && b.UserId == userId, ct)
            ?? throw new DomainException("Бюджет не найден");

        // The selection is cleared and saved before the budget is removed, so the user row no
        // longer points at this budget when the delete is saved.
        var selectedId = await GetSelectedBudgetIdAsync(userId, ct);
        var wasSelected = selectedId == budgetId;
        if (wasSelected)
        {
            await SetSelectedAsync(userId, null, ct);
        }

        Db.Budgets.Remove(budget);
        await Db.SaveChangesAsync(ct);

        if (wasSelected)
        {
            // Unlike SetBudgetActiveAsync, this fallback also accepts inactive budgets, preferring
            // active ones and then the highest Id; with no budgets left the selection stays null.
            var next = await Db.Budgets
                .AsNoTracking()
                .Where(b => b.UserId == userId)
                .OrderByDescending(b => b.IsActive)
                .ThenByDescending(b => b.Id)
                .Select(b => (long?)b.Id)
                .FirstOrDefaultAsync(ct);
            if (next.HasValue)
            {
                await SetSelectedAsync(userId, next, ct);
            }
        }
    }

    public async Task<BudgetStatusDto> SelectBudgetAsync(long userId, long budgetId, CancellationToken ct)
    {
        // The budget is read without tracking, and the selection is set whether or not the budget
        // is active.
        var budget = await Db.Budgets
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == budgetId && b.UserId == userId, ct)
            ?? throw new DomainException("Бюджет не найден");

        await SetSelectedAsync(userId, budgetId, ct);
        return await BuildStatusAsync(budget, selected: true, ct);
    }

    public async Task<BudgetStatusDto> UpsertBudgetAsync(
        long userId,
        decimal totalAmount,
        DateOnly endDate,
        bool resetExpenses,
        string? name,
        long? budgetId,
        DateOnly? startDate,
        CancellationToken ct)
    {
        // An explicit id always means an update; a missing or foreign id makes UpdateBudgetAsync
        // throw.
        if (budgetId.HasValue)
        {
            return await UpdateBudgetAsync(userId, budgetId.Value, name, totalAmount, endDate, startDate, resetExpenses, ct);
        }

        // Without an id, the budget that ResolveBudgetAsync picks is updated; a user with no
        // budgets gets a new one that is active and selected.
        var current = await ResolveBudgetAsync(userId, null, requireActive: false, ct);
        if (current is null)
        {
            return await CreateBudgetAsync(userId, totalAmount, endDate, name ?? "Бюджет", isActive: true, select: true, startDate, ct);
        }

        return await UpdateBudgetAsync(userId, current.Id, name, totalAmount, endDate, startDate, resetExpenses, ct);
    }

    public async Task<BudgetStatusDto> AddExpenseAsync(
        long userId,
        decimal amount,
        string? note,
        DateOnly? spentAt,
        long? budgetId,
        CancellationToken ct)
    {
        // Zero and negative amounts are rejected before any database work is done.
        if (amount <= 0)
        {
            throw new DomainException("Сумма траты должна быть больше нуля");
        }

        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: false, ct)
            ?? throw new DomainException("Сначала задай бюджет: /budget");

        var day = spentAt ?? DateOnly.FromDateTime(DateTime.UtcNow);
        // Both the default day and the future-date check use the UTC calendar date.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);

        if (day > today)
        {
            throw new DomainException("Нельзя добавить трату на будущую дату");
        }

        // The period check applies only to active budgets; an inactive budget accepts any date up
        // to today.
        if (budget.IsActive && (day < budget.StartDate || day > budget.EndDate))
        {
            throw new DomainException($"Дата вне периода бюджета ({budget.StartDate:dd.MM.yyyy}–{budget.EndDate:dd.MM.yyyy})");
        }

        await EnsureUserAsync(userId, ct);

        var expense = new Expense
        {
            UserId = userId,
            BudgetId = budget.Id,
            Amount = amount,
            Note = note,
            SpentAt = day
        };

        Db.Expenses.Add(expense);
        await Db.SaveChangesAsync(ct);

        // The selection is read again so the returned status shows whether the budget that was
        // charged is the selected one.
        var selectedId = await GetSelectedBudgetIdAsync(userId, ct);
        return await BuildStatusAsync(budget, selectedId == budget.Id, ct);
    }

    public async Task<(BudgetStatusDto Status, decimal RemovedAmount)?> UndoLastExpenseAsync(long userId, long? budgetId, CancellationToken ct)
    {
        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: false, ct);
        // When no budget resolves, the query is not narrowed to a budget and the search spans all
        // of the user's expenses.
        var query = Db.Expenses.Where(e => e.UserId == userId);
        if (budget is not null)
            query = query.Where(e => e.BudgetId == budget.Id);
        // The newest expense is the one with the highest Id, i.e. the last one inserted, not the
        // latest SpentAt.
        var last = await query.OrderByDescending(e => e.Id).FirstOrDefaultAsync(ct);
        // Returns null when there is nothing to undo, so callers can tell this apart from a
        // successful removal.
        if (last is null)
        {
            return null;
        }

        var amount = last.Amount;
        var lastBudgetId = last.BudgetId;
        Db.Expenses.Remove(last);
        await Db.SaveChangesAsync(ct);
        // The status is rebuilt for the budget the removed expense belonged to, which may differ
        // from the resolved one.
        var status = await GetStatusAsync(userId, lastBudgetId, ct);
        return (status, amount);
    }

    public async Task<ExpensesPageDto> GetPeriodExpensesPageAsync(long userId, int page, int pageSize, long? budgetId, CancellationToken ct)
    {
        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: false, ct)
            ?? throw new DomainException("Сначала задай бюджет: /budget");
        var query = Db.Expenses.AsNoTracking().Where(e => e.BudgetId == budget.Id);
        return await PageExpensesAsync(budget, query, page, pageSize, ct);
    }

    public async Task<ExpensesPageDto> GetExpensesOnDatePageAsync(long userId, DateOnly day, int page, int pageSize, long? budgetId, CancellationToken ct)
    {
        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: false, ct)
            ?? throw new DomainException("Сначала задай бюджет: /budget");
        var query = Db.Expenses.AsNoTracking().Where(e => e.BudgetId == budget.Id && e.SpentAt == day);
        return await PageExpensesAsync(budget, query, page, pageSize, ct);
    }

    public async Task<ExpensesPageDto> GetAllExpensesPageAsync(long userId, int page, int pageSize, DateOnly? spentAt, CancellationToken ct)
    {
        var query = Db.Expenses.AsNoTracking().Where(e => e.UserId == userId);
        if (spentAt.HasValue)
            query = query.Where(e => e.SpentAt == spentAt.Value);
        // Expenses from all of the user's budgets are mixed here, so the page carries no budget.
        return await PageExpensesAsync(null, query, page, pageSize, ct);
    }

    public async Task<ExpensesRangeDto> GetExpensesInRangeAsync(long userId, DateOnly from, DateOnly to, long? budgetId, CancellationToken ct)
    {
        if (to < from)
        {
            throw new DomainException("Дата «до» не может быть раньше даты «с»");
        }

        // The bound is on the difference in day numbers, and both ends are inclusive: for example,
        // DayNumber 100 to 193 (94 calendar days) passes, while 100 to 194 is rejected.
        if (to.DayNumber - from.DayNumber > 93)
        {
            throw new DomainException("Диапазон не больше 93 дней");
        }

        var budgetQuery = Db.Budgets.AsNoTracking().Where(b => b.UserId == userId);
        if (budgetId.HasValue)
            budgetQuery = budgetQuery.Where(b => b.Id == budgetId.Value);
        // Budget ids are loaded first so that a budgetId belonging to another user yields an empty
        // result instead of that user's expenses.
        var budgetIds = await budgetQuery.Select(b => b.Id).ToListAsync(ct);
        if (budgetIds.Count == 0)
        {
            return new ExpensesRangeDto([]);
        }

        // Results are newest first and capped at 2000 rows, so a busy range returns only its most
        // recent 2000 expenses.
        var items = await Db.Expenses
            .AsNoTracking()
            .Where(e => budgetIds.Contains(e.BudgetId) && e.SpentAt >= from && e.SpentAt <= to)
            .OrderByDescending(e => e.SpentAt)
            .ThenByDescending(e => e.Id)
            .Take(2000)
            .ToListAsync(ct);

        return new ExpensesRangeDto(items);
    }

    private static async Task<ExpensesPageDto> PageExpensesAsync(
        Budget? budget,
        IQueryable<Expense> query,
        int page,
        int pageSize,
        CancellationToken ct)
    {
        // Out-of-range input is normalised: a negative page becomes 0, a size below 1 becomes
        // DefaultPageSize, and any size is capped at 100.
        if (page < 0) page = 0;
        if (pageSize < 1) pageSize = DefaultPageSize;
        pageSize = Math.Clamp(pageSize, 1, 100);

        // Count and sum cover the whole filtered query, not just the page returned.
        var totalCount = await query.CountAsync(ct);
        var totalSum = await query.SumAsync(e => (decimal?)e.Amount, ct) ?? 0m;
        // An empty result still reports one page. For example, 17 expenses at size 8 give
        // ceil(2.125) = 3 pages, and a requested page 5 is clamped to page 2, which skips 16 rows
        // and returns one.
        var totalPages = totalCount == 0 ? 1 : (int)Math.Ceiling(totalCount / (double)pageSize);
        if (page >= totalPages)
        {
            page = totalPages - 1;
        }

        // Ordering by SpentAt, then Id, keeps the paging stable between calls when several
        // expenses share a day.
        var items = await query
            .OrderByDescending(e => e.SpentAt)
            .ThenByDescending(e => e.Id)
            .Skip(page * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        return new ExpensesPageDto(budget, page, totalPages, totalCount, totalSum, pageSize, items);
    }

    private async Task<BudgetStatusDto> BuildStatusAsync(Budget budget, bool selected, CancellationToken ct)
    {
        // Today is the UTC date, the same clock that AddExpenseAsync uses.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);

        var totalSpent = await Db.Expenses
            .AsNoTracking()
            .Where(e => e.BudgetId == budget.Id)
            .SumAsync(e => (decimal?)e.Amount, ct) ?? 0m;

        var spentToday = await Db.Expenses
            .AsNoTracking()
            .Where(e => e.BudgetId == budget.Id && e.SpentAt == today)
            .SumAsync(e => (decimal?)e.Amount, ct) ?? 0m;

        var remaining = budget.TotalAmount - totalSpent;

        int daysLeft;
        decimal dailyLimit;
        decimal remainingToday;
        bool isExpired;

        if (today > budget.EndDate)
        {
            daysLeft = 0;
            dailyLimit = 0m;
            remainingToday = 0m;
            isExpired = true;
        }
        else
        {
            // Both today and the end date count, so an end date four days after today gives
            // daysLeft 5.
            daysLeft = (budget.EndDate.DayNumber - today.DayNumber) + 1;
            // Today's spending is added back so that the daily limit stays fixed through the day.
            // For example, with a total of 1000, 300 spent of which 50 is today, and 5 days left:
            // 750 / 5 = 150 limit, and 150 − 50 = 100 left today.
            var remainingAtDayStart = remaining + spentToday;
            dailyLimit = daysLeft > 0
                ? remainingAtDayStart / daysLeft
                : 0m;
            remainingToday = dailyLimit - spentToday;
            isExpired = false;
        }

        // Once the end date has passed, daysLeft is 0, so an expired budget is never flagged as
        // exceeded.
        var exceeded = spentToday > dailyLimit && daysLeft > 0;
        var overBudget = remaining < 0;

        return new BudgetStatusDto(
            budget,
            today,
            daysLeft,
            totalSpent,
            remaining,
            Math.Max(dailyLimit, 0m),
            spentToday,
            remainingToday,
            exceeded,
            overBudget,
            isExpired,
            selected);
    }

    private async Task<Budget?> ResolveBudgetAsync(long userId, long? budgetId, bool requireActive, CancellationToken ct)
    {
        // An explicit id is used as is: a missing or foreign id returns null instead of falling
        // back to the selection.
        if (budgetId.HasValue)
        {
            var exact = await Db.Budgets
                .AsNoTracking()
                .FirstOrDefaultAsync(b => b.Id == budgetId && b.UserId == userId, ct);
            if (exact is null)
            {
                return null;
            }

            if (requireActive && !exact.IsActive)
            {
                throw new DomainException("Бюджет неактивен — включи его или выбери другой");
            }

            return exact;
        }

        var selectedId = await GetSelectedBudgetIdAsync(userId, ct);
        if (selectedId is not null)
        {
            var selected = await Db.Budgets
                .AsNoTracking()
                .FirstOrDefaultAsync(b => b.Id == selectedId && b.UserId == userId, ct);
            // A stale or foreign selected id, or an inactive budget when activity is required,
            // falls through to the fallback below.
            if (selected is not null && (!requireActive || selected.IsActive))
            {
                return selected;
            }
        }

        // The fallback prefers active budgets and then the highest Id, and it may return an
        // inactive budget.
        var fallback = await Db.Budgets
            .AsNoTracking()
            .Where(b => b.UserId == userId)
            .OrderByDescending(b => b.IsActive)
            .ThenByDescending(b => b.Id)
            .FirstOrDefaultAsync(ct);

        if (fallback is null)
        {
            return null;
        }

        if (requireActive && !fallback.IsActive)
        {
            throw new DomainException("Нет активного бюджета — создай или включи существующий");
        }

        return fallback;
    }

    private async Task EnsureUserAsync(long userId, CancellationToken ct)
    {
        // The check and the insert are separate steps, so the user row is added only when the
        // check finds none.
        if (await Db.Users.AnyAsync(u => u.UserId == userId, ct))
        {
            return;
        }

        Db.Users.Add(new User { UserId = userId });
        await Db.SaveChangesAsync(ct);
    }

    private async Task<long?> GetSelectedBudgetIdAsync(long userId, CancellationToken ct)
    {
        // Returns null both when the user row is missing and when no budget is selected.
        return await Db.Users
            .AsNoTracking()
            .Where(u => u.UserId == userId)
            .Select(u => u.SelectedBudgetId)
            .FirstOrDefaultAsync(ct);
    }

    private async Task SetSelectedAsync(long userId, long? budgetId, CancellationToken ct)
    {
        await EnsureUserAsync(userId, ct);
        // FirstAsync cannot miss here, because EnsureUserAsync has just made sure the row exists.
        var user = await Db.Users.FirstAsync(u => u.UserId == userId, ct);
        user.SelectedBudgetId = budgetId;
        await Db.SaveChangesAsync(ct);
    }
}
