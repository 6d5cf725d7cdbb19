/*
 * Serves a user's budgets and their expenses through the EF Core context: creating, editing,
 * activating, selecting and deleting budgets, recording and undoing expenses, and paging or
 * ranging expense lists. Most calls find their budget through ResolveBudgetAsync, which takes an
 * explicit id or falls back to the user's stored selection. Several calls then run
 * BudgetLifecycleProcessor.ProcessOneAsync on that budget before reading or changing it. Selection
 * changes go through SetSelectedAsync, which loads the user, calls the user's
 * SelectBudgetIfAllowedAsync and saves. Each budget lookup by id also matches the caller's userId,
 * so another user's budget behaves as not found.
 */
using Microsoft.EntityFrameworkCore;
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Application.Common.Pagination;
using PleasePayMe.Application.Contracts;
using PleasePayMe.Domain.Entities;
using PleasePayMe.Domain.Formatting;
using PleasePayMe.Infrastructure.Persistence;
using PleasePayMe.Infrastructure.Services.BudgetLifecycle;

namespace PleasePayMe.Infrastructure.Services;

public sealed class BudgetService(ApplicationDbContext db) : IBudgetService
{
    /// <summary>
    /// Both list methods hand the work to BudgetLifecycleProcessor; this one is limited to one
    /// user, and the All variant below takes no user id.
    /// </summary>
    public async Task<IReadOnlyList<BudgetStatusDto>> ListUserStatusesAsync(long userId, CancellationToken ct) =>
        await BudgetLifecycleProcessor.ProcessUserLifecycleForListAsync(userId, ct);

    public async Task<IReadOnlyList<BudgetStatusDto>> ListAllStatusesAsync(CancellationToken ct) =>
        await BudgetLifecycleProcessor.ProcessAllLifecyclesForListAsync(ct);

    /// <summary>
    /// Returns null when no budget resolves: the given id is missing or owned by someone else, or
    /// no id is given and the user has no valid selection. Inactive budgets are still returned
    /// because requireActive is false, and the lifecycle step runs before the DTO is built.
    /// </summary>
    public async Task<BudgetStatusDto?> GetStatusAsync(long userId, long? budgetId, CancellationToken ct)
    {
        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: false, ct);
        if (budget is null) return null;

        budget = await BudgetLifecycleProcessor.ProcessOneAsync(db, budget, ct);
        return ToDto(budget);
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
        // The default start is today's UTC date, not the server's local date.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var start = startDate ?? today;
        var budget = CreateBudgetRow(userId, totalAmount, start, endDate, name, isActive);
        // The row is saved before selection so that budget.Id is set when SetSelectedAsync
        // receives it. Selection is a second save, so a failure there leaves the budget created.
        await db.SaveChangesAsync(ct);
        if (select)
            await SetSelectedAsync(userId, budget.Id, ct);

        return ToDto(budget);
    }

    public async Task<BudgetStatusDto> UpdateBudgetAsync(
        long userId,
        long budgetId,
        string name,
        decimal? totalAmount,
        DateOnly? endDate,
        DateOnly? startDate,
        bool resetExpenses,
        CancellationToken ct)
    {
        var budget = await db.Budgets.FirstOrDefaultAsync(b => b.Id == budgetId && b.UserId == userId, ct)
                     ?? throw new KeyNotFoundException("Бюджет не найден.");

        budget.Name = name;
        // With resetExpenses the remaining amount is restored before the total is validated and
        // changed. A new totalAmount of 5000 gives CurrentAmount 5000, and no totalAmount gives
        // the stored TotalAmount, e.g. 3000. Without the flag CurrentAmount is kept even when the
        // total changes.
        if (resetExpenses)
            budget.CurrentAmount = totalAmount is { } t ? t : budget.TotalAmount;

        if (totalAmount is { } total)
        {
            if (total <= 0) throw new ArgumentException("Бюджет должен быть больше 0.");
            budget.TotalAmount = total;
        }

        if (endDate is { } end)
        {
            // The end date is checked against the new start date when one is given, otherwise the
            // stored start, so a request that moves both dates is checked against the new start.
            if (end <= (startDate ?? budget.StartDate))
                throw new ArgumentException("Дата окончания должна быть позже даты начала.");
            budget.EndDate = end;
        }

        // This check runs after EndDate may have been replaced, so it compares against the new
        // end. Example: stored 1–31 March, request start 10 April and end 30 April. The end passes
        // against 10 April, EndDate becomes 30 April, and then 10 April < 30 April passes.
        if (startDate is { } start)
        {
            if (start >= budget.EndDate)
                throw new ArgumentException("Дата начала должна быть раньше даты окончания.");
            budget.StartDate = start;
        }

        await db.SaveChangesAsync(ct);
        // After saving, the budget is read again through the owner-checked lookup, and the
        // lifecycle step runs on the saved values.
        var updated = await ResolveBudgetAsync(userId, budget.Id, requireActive: false, ct)
                      ?? throw new KeyNotFoundException("Бюджет не найден.");
        updated = await BudgetLifecycleProcessor.ProcessOneAsync(db, updated, ct);
        return ToDto(updated);
    }

    public async Task<BudgetStatusDto> SetBudgetActiveAsync(
        long userId,
        long budgetId,
        bool isActive,
        CancellationToken ct)
    {
        var budget = await db.Budgets.FirstOrDefaultAsync(b => b.Id == budgetId && b.UserId == userId, ct)
                     ?? throw new KeyNotFoundException("Бюджет не найден.");
        budget.Status = isActive ? BudgetStatus.Active : BudgetStatus.Inactive;
        // The selection is read first so that the argument below can tell whether the switched
        // budget is the selected one. With 5 selected, deactivating 5 passes null, while
        // deactivating 7 passes 5 back.
        var selectedId = await GetSelectedBudgetIdAsync(userId, ct);
        // On activation, or on deactivation of another budget, the current selection is saved
        // again; deactivating the selected budget clears it. In both cases the status change is
        // saved by the SaveChangesAsync inside this call.
        await SetSelectedAsync(userId, isActive || selectedId != budgetId ? selectedId : null, ct);
        // As in UpdateBudgetAsync, the budget is reloaded and processed so the DTO reflects the
        // saved status.
        var updated = await ResolveBudgetAsync(userId, budget.Id, requireActive: false, ct)
                      ?? throw new KeyNotFoundException("Бюджет не найден.");
        updated = await BudgetLifecycleProcessor.ProcessOneAsync(db, updated, ct);
        return ToDto(updated);
    }

    public async Task DeleteBudgetAsync(long userId, long budgetId, CancellationToken ct)
    {
        var budget = await db.Budgets.FirstOrDefaultAsync(b => b.Id == budgetId && b.UserId == userId, ct)
                     ?? throw new KeyNotFoundException("Бюджет не найден.");

        // Only inactive budgets can be deleted, so callers must first go through
        // SetBudgetActiveAsync, which clears the selection if it pointed here.
        if (budget.Status == BudgetStatus.Active)
            throw new InvalidOperationException("Сначала деактивируйте бюджет.");

        // Expenses are queued for removal before the budget, and both removals go out in one
        // SaveChangesAsync.
        db.Expenses.RemoveRange(db.Expenses.Where(e => e.BudgetId == budgetId));
        db.Budgets.Remove(budget);
        await db.SaveChangesAsync(ct);

        // The user is read after the delete. When no budget is selected, the user's
        // SelectBudgetIfAllowedAsync is called with null, and any change it makes is saved.
        var user = await db.Users.FirstAsync(u => u.Id == userId, ct);
        if (user.SelectedBudgetId is null)
        {
            await user.SelectBudgetIfAllowedAsync(null, ct);
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Unlike ResolveBudgetAsync, an inactive budget is an error here rather than a null result.
    /// The DTO is built from the loaded entity without the lifecycle step.
    /// </summary>
    public async Task<BudgetStatusDto> SelectBudgetAsync(long userId, long budgetId, CancellationToken ct)
    {
        var existing = await db.Budgets
            .FirstOrDefaultAsync(b => b.Id == budgetId && b.UserId == userId, ct);

        if (existing is null)
            throw new KeyNotFoundException("Бюджет не найден.");
        if (existing.Status != BudgetStatus.Active)
            throw new InvalidOperationException("Бюджет неактивен. Нельзя выбрать.");

        await SetSelectedAsync(userId, existing.Id, ct);
        return ToDto(existing);
    }

    public async Task<BudgetStatusDto> UpsertBudgetAsync(
        long userId,
        decimal totalAmount,
        DateOnly endDate,
        bool resetExpenses,
        string name,
        long? budgetId,
        DateOnly? startDate,
        CancellationToken ct)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var start = startDate ?? today;

        Budget? existing;
        // With an id, the budget must exist for this user. Without one, the user's active budget
        // that ends today or later and has the latest EndDate is reused; for example, active
        // budgets ending 10 June and 30 June, queried on 1 June, pick 30 June. When none
        // qualifies, a new active budget is created below.
        if (budgetId is { } id)
        {
            existing = await db.Budgets
                .FirstOrDefaultAsync(b => b.Id == id && b.UserId == userId, ct);
            if (existing is null)
                throw new KeyNotFoundException("Бюджет не найден.");
        }
        else
        {
            existing = await db.Budgets
                .Where(b => b.UserId == userId && b.Status == BudgetStatus.Active && b.EndDate >= today)
                .OrderByDescending(b => b.EndDate)
                .FirstOrDefaultAsync(ct);
        }

        Budget budget;
        if (existing is { })
        {
            existing.Name = name;
            // resetExpenses replaces the total, the remaining amount and the start together.
            // Without it only the name and EndDate change, and totalAmount is ignored.
            if (resetExpenses)
            {
                existing.TotalAmount = totalAmount;
                existing.CurrentAmount = totalAmount;
                existing.StartDate = start;
            }

            existing.EndDate = endDate;
            await db.SaveChangesAsync(ct);
            budget = await ResolveBudgetAsync(userId, existing.Id, requireActive: false, ct)
                     ?? throw new KeyNotFoundException("Бюджет не найден.");
        }
        else
        {
            budget = CreateBudgetRow(userId, totalAmount, start, endDate, name, isActive: true);
            await db.SaveChangesAsync(ct);
        }

        // Whichever branch ran, the resulting budget is passed to SetSelectedAsync to become the
        // selection.
        await SetSelectedAsync(userId, budget.Id, ct);
        return ToDto(budget);
    }

    public async Task<BudgetStatusDto> AddExpenseAsync(
        long userId,
        decimal amount,
        string note,
        DateOnly? spentAt,
        long? budgetId,
        CancellationToken ct)
    {
        // requireActive turns an inactive budget into null, so inactive and missing budgets both
        // raise the same "no selected budget" error.
        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: true, ct)
                     ?? throw new InvalidOperationException("Нет выбранного бюджета.");

        budget = await BudgetLifecycleProcessor.ProcessOneAsync(db, budget, ct);

        // The status is checked again on the budget returned by the lifecycle step, because that
        // is the instance that gets charged.
        if (budget.Status != BudgetStatus.Active)
            throw new InvalidOperationException("Бюджет неактивен. Нельзя добавлять траты.");

        // The default day is today in UTC. The amount is subtracted from CurrentAmount, e.g. 1000
        // - 250 = 750. The expense is attached through the Expenses collection, so EF Core links
        // it to this budget on save.
        var day = spentAt ?? DateOnly.FromDateTime(DateTime.UtcNow);
        budget.CurrentAmount -= amount;
        budget.Expenses.Add(new Expense
        {
            Amount = amount,
            Note = note,
            SpentAt = day
        });

        await db.SaveChangesAsync(ct);
        return ToDto(budget);
    }

    public async Task<(BudgetStatusDto Status, decimal RestoredAmount)?> UndoLastExpenseAsync(
        long userId,
        long? budgetId,
        CancellationToken ct)
    {
        Budget? budget;
        // Without an id, the user's selection is used. A selection pointing to a missing budget is
        // cleared and saved, and null is returned, mirroring ResolveBudgetAsync.
        if (budgetId is null)
        {
            var user = await db.Users.FirstAsync(u => u.Id == userId, ct);
            if (user.SelectedBudgetId is null) return null;

            budget = await db.Budgets.FirstOrDefaultAsync(b => b.Id == user.SelectedBudgetId && b.UserId == userId, ct);
            if (budget is null)
            {
                await user.ClearBudgetSelectionAsync(ct);
                await db.SaveChangesAsync(ct);
                return null;
            }
        }
        else
        {
            budget = await db.Budgets.FirstOrDefaultAsync(b => b.Id == budgetId && b.UserId == userId, ct);
        }

        if (budget is null) return null;

        budget = await BudgetLifecycleProcessor.ProcessOneAsync(db, budget, ct);

        if (budget.Status != BudgetStatus.Active)
            throw new InvalidOperationException("Бюджет неактивен. Нельзя отменять траты.");

        // "Last" means the expense with the highest Id, not the latest SpentAt.
        var last = await db.Expenses
            .Where(e => e.BudgetId == budget.Id)
            .OrderByDescending(e => e.Id)
            .FirstOrDefaultAsync(ct);

        if (last is null)
            return null;

        // Undoing adds the amount back, so CurrentAmount 750 with a 250 expense becomes 1000. The
        // budget is reloaded after saving so the DTO shows stored values, and the tuple also
        // carries the restored amount.
        db.Expenses.Remove(last);
        budget.CurrentAmount += last.Amount;
        await db.SaveChangesAsync(ct);

        await db.Entry(budget).ReloadAsync(ct);

        return (ToDto(budget), last.Amount);
    }

    public async Task<ExpensesPageDto> GetPeriodExpensesPageAsync(
        long userId,
        int page,
        int pageSize,
        long? budgetId,
        CancellationToken ct)
    {
        // Without an id, the selection is looked up first so that no selection gives an empty
        // page. ResolveBudgetAsync then applies requireActive, so an inactive budget also yields
        // an empty page instead of an error.
        if (!budgetId.HasValue)
        {
            budgetId = await GetSelectedBudgetIdAsync(userId, ct);
            if (budgetId is null)
                return new ExpensesPageDto([], 0, page, pageSize);
        }

        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: true, ct);
        if (budget is null)
            return new ExpensesPageDto([], 0, page, pageSize);

        budget = await BudgetLifecycleProcessor.ProcessOneAsync(db, budget, ct);
        var query = db.Expenses
            .Where(e => e.BudgetId == budget.Id);

        return await PaginateExpensesAsync(query, page, pageSize, ct);
    }

    public async Task<ExpensesPageDto> GetExpensesOnDatePageAsync(
        long userId,
        DateOnly day,
        int page,
        int pageSize,
        long? budgetId,
        CancellationToken ct)
    {
        // Unlike the period page, inactive budgets are accepted here and no lifecycle step runs.
        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: false, ct);
        if (budget is null)
            return new ExpensesPageDto([], 0, page, pageSize);

        var query = db.Expenses.Where(e => e.BudgetId == budget.Id && e.SpentAt == day);

        return await PaginateExpensesAsync(query, page, pageSize, ct);
    }

    public async Task<ExpensesPageDto> GetAllExpensesPageAsync(
        long userId,
        int page,
        int pageSize,
        DateOnly? spentAt,
        CancellationToken ct)
    {
        // This spans every budget of the user, active or not. The ids are loaded first and used in
        // a Contains filter; with no budgets, an empty page returns without querying expenses.
        var budgetIds = await db.Budgets
            .Where(b => b.UserId == userId)
            .Select(b => b.Id)
            .ToListAsync(ct);

        if (budgetIds.Count == 0)
            return new ExpensesPageDto([], 0, page, pageSize);

        var query = db.Expenses.Where(e => budgetIds.Contains(e.BudgetId));
        if (spentAt is { } d)
            query = query.Where(e => e.SpentAt == d);

        return await PaginateExpensesAsync(query, page, pageSize, ct);
    }

    public async Task<ExpensesRangeDto> GetExpensesInRangeAsync(
        long userId,
        DateOnly from,
        DateOnly to,
        long? budgetId,
        CancellationToken ct)
    {
        // A missing budget throws here, whereas the page methods return empty. Reversed bounds are
        // swapped, so the 20th to the 10th becomes the 10th to the 20th. Both ends are inclusive,
        // and rows come newest first.
        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: false, ct)
                     ?? throw new KeyNotFoundException("Бюджет не найден.");

        if (from > to)
            (from, to) = (to, from);

        var expenses = await db.Expenses
            .Where(e => e.BudgetId == budget.Id && e.SpentAt >= from && e.SpentAt <= to)
            .OrderByDescending(e => e.SpentAt)
            .ThenByDescending(e => e.Id)
            .Select(static e => new ExpenseRowDto(e.Id, e.SpentAt, e.Amount, e.Note))
            .ToListAsync(ct);

        return new ExpensesRangeDto(from, to, expenses);
    }

    /// <summary>
    /// Finds the budget a call works on. An explicit id takes precedence and must belong to the
    /// user; otherwise the user's SelectedBudgetId is followed. A selection pointing at a missing
    /// row is cleared and saved, even on read-only calls. With requireActive, inactive budgets
    /// return null on both paths. The user is loaded with FirstAsync, so an unknown userId throws.
    /// </summary>
    private async Task<Budget?> ResolveBudgetAsync(
        long userId,
        long? budgetId,
        bool requireActive,
        CancellationToken ct)
    {
        if (budgetId.HasValue)
        {
            var byId = await db.Budgets.FirstOrDefaultAsync(b => b.Id == budgetId.Value && b.UserId == userId, ct);
            if (byId is null || (requireActive && byId.Status != BudgetStatus.Active))
                return null;
            return byId;
        }

        var user = await db.Users.FirstAsync(u => u.Id == userId, ct);
        if (user.SelectedBudgetId is null)
            return null;

        var budget = await db.Budgets.FirstOrDefaultAsync(b => b.Id == user.SelectedBudgetId && b.UserId == userId, ct);
        if (budget is null)
        {
            await user.ClearBudgetSelectionAsync(ct);
            await db.SaveChangesAsync(ct);
            return null;
        }

        if (requireActive && budget.Status != BudgetStatus.Active)
            return null;

        return budget;
    }

    /// <summary>
    /// FirstAsync makes an unknown user throw rather than return null.
    /// </summary>
    private async Task<long?> GetSelectedBudgetIdAsync(
        long userId,
        CancellationToken ct)
    {
        var user = await db.Users.FirstAsync(u => u.Id == userId, ct);
        return user.SelectedBudgetId;
    }

    /// <summary>
    /// Only adds the row to the context; the caller's SaveChangesAsync writes it and sets its Id.
    /// The remaining amount starts equal to the total.
    /// </summary>
    private Budget CreateBudgetRow(
        long userId,
        decimal totalAmount,
        DateOnly start,
        DateOnly endDate,
        string name,
        bool isActive)
    {
        var budget = new Budget
        {
            UserId = userId,
            Name = name,
            TotalAmount = totalAmount,
            CurrentAmount = totalAmount,
            StartDate = start,
            EndDate = endDate,
            Status = isActive ? BudgetStatus.Active : BudgetStatus.Inactive
        };

        db.Budgets.Add(budget);
        return budget;
    }

    /// <summary>
    /// Each selection change passes through the user's SelectBudgetIfAllowedAsync and is saved at
    /// once. This save also writes any other pending changes on the context, such as the status set
    /// in SetBudgetActiveAsync.
    /// </summary>
    private async Task SetSelectedAsync(
        long userId,
        long? budgetId,
        CancellationToken ct)
    {
        var user = await db.Users.FirstAsync(u => u.Id == userId, ct);
        await user.SelectBudgetIfAllowedAsync(budgetId, ct);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Page and size are normalized by PaginationRequest, and the normalized values are returned in
    /// the result. The total counts the filtered query before paging. Items are ordered by SpentAt
    /// and then Id, both descending, so expenses sharing a day keep a fixed order across pages.
    /// </summary>
    private static async Task<ExpensesPageDto> PaginateExpensesAsync(
        IQueryable<Expense> query,
        int page,
        int pageSize,
        CancellationToken ct)
    {
        var normalized = PaginationRequest.Normalize(page, pageSize);
        var total = await query.CountAsync(ct);
        var items = await query
            .OrderByDescending(e => e.SpentAt)
            .ThenByDescending(e => e.Id)
            .Skip(normalized.Offset)
            .Take(normalized.PageSize)
            .Select(static e => new ExpenseRowDto(e.Id, e.SpentAt, e.Amount, e.Note))
            .ToListAsync(ct);

        return new ExpensesPageDto(items, total, normalized.Page, normalized.PageSize);
    }

    /// <summary>
    /// The end date becomes dd.MM.yyyy text while the start date stays a DateOnly; both amounts go
    /// through Money.Format.
    /// </summary>
    private static BudgetStatusDto ToDto(Budget b) =>
        new(
            b.Id,
            b.Name,
            Money.Format(b.CurrentAmount),
            Money.Format(b.TotalAmount),
            b.EndDate.ToString("dd.MM.yyyy"),
            b.StartDate,
            b.Status == BudgetStatus.Active);
}
