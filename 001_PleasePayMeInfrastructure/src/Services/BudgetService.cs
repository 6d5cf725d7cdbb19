/*
 * Applies budget and expense use cases on top of the user and budget repositories, with a
 * caller-supplied user id scoping most repository calls. Most operations load or resolve a budget,
 * check dates against today's UTC date, persist through the budget repository, and then pass the
 * budget to BuildStatusAsync to produce the returned status. ResolveBudgetAsync is the shared
 * lookup for calls where the budget id is optional. CreateBudgetAsync and UpsertBudgetAsync first
 * make sure the user row exists. Paged expense queries are built as IQueryable and run with Entity
 * Framework Core async operators.
 */
using System;
using System.Linq;
using PleasePayMe.Application.Abstractions;
using PleasePayMe.Application.Contracts;
using PleasePayMe.Application.Abstractions.Repositories;
using PleasePayMe.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PleasePayMe.Infrastructure.Services;

public sealed partial class BudgetService : IBudgetService
{
    /// <summary>
    /// Statuses are built one at a time with sequential awaits, so the repository's order is kept;
    /// a user with no budgets gets an empty list.
    /// </summary>
    public async Task<IReadOnlyList<BudgetStatusDto>> ListUserStatusesAsync(long userId, CancellationToken ct)
    {
        var budgets = await _budgets.ListByUserAsync(userId, ct);
        var list = new List<BudgetStatusDto>();
        foreach (var b in budgets)
            list.Add(await BuildStatusAsync(b, ct));
        return list;
    }

    /// <summary>
    /// Works like the per-user listing, but over every budget returned by ListAllAsync.
    /// </summary>
    public async Task<IReadOnlyList<BudgetStatusDto>> ListAllStatusesAsync(CancellationToken ct)
    {
        var budgets = await _budgets.ListAllAsync(ct);
        var list = new List<BudgetStatusDto>();
        foreach (var b in budgets)
            list.Add(await BuildStatusAsync(b, ct));
        return list;
    }
    private readonly IUserRepository _users;
    private readonly IBudgetRepository _budgets;
    private readonly IUserContext _ctx;
    public BudgetService(IUserRepository users, IBudgetRepository budgets, IUserContext ctx)
    { _users = users; _budgets = budgets; _ctx = ctx; }

    public async Task<BudgetStatusDto?> GetStatusAsync(long userId, long? budgetId, CancellationToken ct)
    {
        // Passing false lets an inactive budget still be reported; null comes back only when no
        // budget can be resolved for the user.
        var budget = await ResolveBudgetAsync(userId, budgetId, false, ct);
        return budget is null ? null : await BuildStatusAsync(budget, ct);
    }

    public async Task<BudgetStatusDto> CreateBudgetAsync(long userId, decimal totalAmount, DateOnly endDate, string name, bool isActive, bool select, DateOnly? startDate, CancellationToken ct)
    {
        // A missing user is created on the spot, named from the current user context or, when that
        // has no username, "user" followed by the id, such as user42.
        var exists = await _users.ExistsAsync(userId, ct);
        if (!exists)
        {
            var username = _ctx.Username ?? $"user{userId}";
            await _users.AddUserAsync(new User(userId, username), ct);
        }

        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var start = startDate ?? today;
        // A new budget must start today, so any other start date fails; once start equals today,
        // both checks below require endDate to be tomorrow or later.
        if (start != today)
        {
            throw new InvalidOperationException("Start date must be today for new budgets.");
        }
        if (endDate <= start) throw new InvalidOperationException("End date must be after start date.");
        if (endDate <= today) throw new InvalidOperationException("End date must be in the future.");
        // The select flag is only set on this entity; this method changes no other budget's
        // selection.
        var budget = new Budget(userId, totalAmount, start, endDate, isActive, name) { SelectedBudget = select };
        await _budgets.AddAsync(budget, ct);
        return await BuildStatusAsync(budget, ct);
    }

    public async Task<BudgetStatusDto?> UpdateBudgetAsync(long userId, long budgetId, string name, decimal? totalAmount, DateOnly? endDate, DateOnly? startDate, bool resetExpenses, CancellationToken ct)
    {
        var budget = await _budgets.GetAsync(userId, budgetId, ct);
        if (budget is null) return null;

        // A change to the amount, end date or start date forces expense removal; an update that
        // only renames removes expenses only when resetExpenses is true.
        bool shouldReset = resetExpenses;
        // A blank or whitespace name leaves the stored name unchanged.
        if (!string.IsNullOrWhiteSpace(name)) budget.Name = name.Trim();
        if (totalAmount is not null) { budget.TotalAmount = totalAmount.Value; shouldReset = true; }
        // This check compares against the new start date when one is given, otherwise the stored
        // start.
        if (endDate is not null) { if (endDate.Value <= (startDate ?? budget.StartDate)) throw new InvalidOperationException("End date must be after start date."); budget.EndDate = endDate.Value; shouldReset = true; }
        // A start date may move into the past but not beyond today; the end is checked again
        // against it, using the new end date if one is given, so a start of today with an end of
        // today fails.
        if (startDate is not null)
        {
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            if (startDate.Value > today) throw new InvalidOperationException("Start date cannot be in the future.");
            var end = endDate ?? budget.EndDate;
            if (end <= startDate.Value) throw new InvalidOperationException("End date must be after start date.");
            budget.StartDate = startDate.Value;
            shouldReset = true;
        }

        if (shouldReset)
        {
            // Removal is keyed by user, current time and this budget's id.
            await _budgets.RemoveExpensesAfterAsync(userId, DateTime.UtcNow, budget.Id, ct);
        }

        // Saved after any expense removal; the status is then built from the updated in-memory
        // entity.
        await _budgets.UpdateAsync(budget, ct);
        return await BuildStatusAsync(budget, ct);
    }

    public async Task<BudgetStatusDto?> SetBudgetActiveAsync(long userId, long budgetId, bool isActive, CancellationToken ct)
    {
        var budget = await _budgets.GetAsync(userId, budgetId, ct);
        if (budget is null) return null;
        budget.IsActive = isActive;
        // Activating needs no selection change; selection moves only when the budget being
        // deactivated is the currently selected one.
        if (!isActive)
        {
            // if deactivating selected budget, move selection to another active budget if available
            var selected = await _budgets.GetSelectedAsync(userId, ct);
            if (selected?.Id == budgetId)
            {
                var all = await _budgets.ListByUserAsync(userId, ct);
                // The first other active budget in listing order becomes selected; if there is
                // none, the selection stays on the now-inactive budget.
                var fallback = all.FirstOrDefault(b => b.Id != budgetId && b.IsActive);
                if (fallback is not null)
                {
                    await _budgets.SetSelectedAsync(userId, fallback.Id, ct);
                }
            }
        }
        await _budgets.UpdateAsync(budget, ct);
        return await BuildStatusAsync(budget, ct);
    }

    public async Task DeleteBudgetAsync(long userId, long budgetId, CancellationToken ct)
    {
        var budget = await _budgets.GetAsync(userId, budgetId, ct);
        // A budget id not found for this user returns quietly and never reaches DeleteAsync.
        if (budget is null) return;
        await _budgets.DeleteAsync(userId, budgetId, ct);
    }

    public async Task<BudgetStatusDto?> SelectBudgetAsync(long userId, long budgetId, CancellationToken ct)
    {
        var budget = await _budgets.GetAsync(userId, budgetId, ct);
        if (budget is null) return null;
        await _budgets.SetSelectedAsync(userId, budgetId, ct);
        // Sets the flag on the in-memory budget so the instance passed to BuildStatusAsync carries
        // the new selection without a reload.
        budget.SelectedBudget = true;
        return await BuildStatusAsync(budget, ct);
    }

    public async Task<BudgetStatusDto> UpsertBudgetAsync(long userId, decimal totalAmount, DateOnly endDate, bool resetExpenses, string name, long? budgetId, CancellationToken ct)
    {
        var exists = await _users.ExistsAsync(userId, ct);
        if (!exists)
        {
            //pokus se získat username z UserContext; pokud není, použijeme výchozí
            var username = _ctx.Username ?? $"user{userId}";
            await _users.AddUserAsync(new User(userId, username), ct);
        }

        // With no id, or with an id not found for this user, a new budget is created instead of an
        // existing one being updated.
        Budget? budget = budgetId is null ? null : await _budgets.GetAsync(userId, budgetId.Value, ct);

        if (budget is null)
        {
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            if (endDate <= today)
                throw new InvalidOperationException("End date must be in the future for new budgets.");
            // Budgets created here are always active and start today, whereas CreateBudgetAsync
            // takes both as arguments.
            budget = new Budget(userId, totalAmount, today, endDate, true, name);
            await _budgets.AddAsync(budget, ct);
        }
        else
        {
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            // Checks against today, the start date it is reset to below.
            if (endDate <= today)
                throw new InvalidOperationException("End date must be after start date.");
            budget.TotalAmount = totalAmount;
            // An update restarts the period at today, whatever the old start date was.
            budget.StartDate = today;
            budget.EndDate = endDate;
            budget.Name = string.IsNullOrWhiteSpace(name) ? budget.Name : name.Trim();
            await _budgets.UpdateAsync(budget, ct);
        }

        // Runs after the date checks, so a rejected upsert removes nothing.
        if (resetExpenses)
        {
            await _budgets.RemoveExpensesAfterAsync(userId, DateTime.UtcNow, budget.Id, ct);
        }

        return await BuildStatusAsync(budget, ct);
    }

    public async Task<BudgetStatusDto?> AddExpenseAsync(long userId, decimal amount, string? note, DateOnly? spentAt, long? budgetId, CancellationToken ct)
    {
        // requireActive turns an inactive resolved budget into null, so callers get null both when
        // there is no budget and when it is inactive.
        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: true, ct);
        if (budget is null) return null;
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // Outside the budget period today, the expense is rejected.
        if (today < budget.StartDate || today > budget.EndDate)
            throw new InvalidOperationException("Budget period does not include today.");

        // The spent date defaults to today; for a budget running through today, a spentAt of
        // tomorrow, or of any day before the start, is rejected.
        var spent = spentAt ?? today;
        if (spent < budget.StartDate || spent > budget.EndDate || spent > today)
            throw new InvalidOperationException("Expense date must be within budget range and not in the future.");

        // The expense stores both the current UTC timestamp and the chosen spent date.
        var e = new Expense(userId, amount, DateTime.UtcNow, budget.Id, note, spent);
        await _budgets.AddExpenseAsync(e, ct);
        return await BuildStatusAsync(budget, ct);
    }

    public async Task<(BudgetStatusDto status, decimal undone)?> UndoLastExpenseAsync(long userId, long? budgetId, CancellationToken ct)
    {
        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: false, ct);
        if (budget is null) return null;
        // The repository gets the budget's period and id; a null from it, meaning nothing was
        // undone, makes the whole call return null, the same as a missing budget.
        var removed = await _budgets.UndoLastExpenseAsync(userId, budget.StartDate, budget.EndDate, budget.Id, ct);
        if (removed is null) return null;
        var status = await BuildStatusAsync(budget, ct);
        // Pairs the refreshed status with the amount of the removed expense.
        return (status, removed.Amount);
    }

    /// <summary>
    /// Falls back in order to the given id, then the user's selected budget id, then the first
    /// budget ListByUserAsync returns. An id not found for the user falls through to the selection
    /// rather than failing.
    /// </summary>
    private async Task<Budget?> ResolveBudgetAsync(long userId, long? budgetId, bool requireActive, CancellationToken ct)
    {
        Budget? budget = budgetId is null ? null : await _budgets.GetAsync(userId, budgetId.Value, ct);
        if (budget is null)
        {
            var selectedId = await _budgets.GetSelectedIdAsync(userId, ct);
            if (selectedId is not null)
                budget = await _budgets.GetAsync(userId, selectedId.Value, ct);
        }
        if (budget is null)
        {
            var all = await _budgets.ListByUserAsync(userId, ct);
            budget = all.FirstOrDefault();
        }
        // The active check runs after all fallbacks, so an inactive result is not swapped for an
        // active budget; null is returned instead.
        if (budget is not null && requireActive && !budget.IsActive)
            return null;
        return budget;
    }

    private async Task<long?> GetSelectedIdAsync(long userId, CancellationToken ct)
    {
        return await _budgets.GetSelectedIdAsync(userId, ct);
    }

    public async Task<ExpensesPageDto> GetPeriodExpensesPageAsync(long userId, int page, int pageSize, long? budgetId, CancellationToken ct)
    {
        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: false, ct);
        IQueryable<Expense> query;
        decimal? totalOpt = null;
        if (budget is not null)
        {
            query = _budgets.ExpensesByPeriod(userId, budget.StartDate, budget.EndDate, budget.Id);
            // The sum is taken over the whole filtered query before paging, so the amount total
            // covers every page. The nullable cast makes an empty set sum to null, which becomes
            // 0.
            totalOpt = await query.SumAsync(e => (decimal?)e.Amount, ct) ?? 0m;
        }
        else
        {
            // With no budget, the query is built with null bounds and no budget id, and the amount
            // total stays 0.
            query = _budgets.ExpensesByPeriod(userId, null, null);
        }

        // paging safety
        page = page < 0 ? 0 : page;
        pageSize = pageSize < 0 ? 0 : pageSize;
        var total = await query.CountAsync(ct);
        // Newest first by id; for example, page 2 with size 10 skips 20 rows and takes the next
        // 10.
        var items = pageSize > 0
            ? await query.OrderByDescending(e => e.Id).Skip(page * pageSize).Take(pageSize).ToListAsync(ct)
            : await query.OrderByDescending(e => e.Id).ToListAsync(ct);

        var dtoItems = items.Select(e => new ExpenseItemDto(e.Id, e.Amount, e.SpentAt, e.Note)).ToList();
        // The returned page and size are the clamped values, and the count covers the full query,
        // not just this page.
        return new ExpensesPageDto(page, pageSize, total, totalOpt ?? 0m, dtoItems);
    }

    public async Task<ExpensesPageDto> GetExpensesOnDatePageAsync(long userId, DateOnly day, int page, int pageSize, long? budgetId, CancellationToken ct)
    {
        var budget = await ResolveBudgetAsync(userId, budgetId, requireActive: false, ct);
        if (budget is null)
            return new ExpensesPageDto(page, pageSize, 0, 0m, Array.Empty<ExpenseItemDto>());

        var query = _budgets.ExpensesOnDate(userId, budget.Id, day);
        page = page < 0 ? 0 : page;
        pageSize = pageSize < 0 ? 0 : pageSize;
        var total = await query.CountAsync(ct);
        var items = pageSize > 0
            ? await query.OrderByDescending(e => e.Id).Skip(page * pageSize).Take(pageSize).ToListAsync(ct)
            : await query.OrderByDescending(e => e.Id).ToListAsync(ct);
        // Unlike the period listing, this sum covers only the budget's expenses on the given day,
        // again across all pages.
        var sum = await query.SumAsync(e => (decimal?)e.Amount, ct) ?? 0m;
        var dtoItems = items.Select(e => new ExpenseItemDto(e.Id, e.Amount, e.SpentAt, e.Note)).ToList();
        return new ExpensesPageDto(page, pageSize, total, sum, dtoItems);
    }
}
