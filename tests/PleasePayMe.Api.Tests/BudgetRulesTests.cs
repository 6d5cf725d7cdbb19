/*
 * Checks the BudgetService rules behind the /api/me routes over HTTP: the daily limit, expired
 * budgets, which dates an expense may take, how a request picks its budget, paging clamps and the
 * range window. Create posts a budget with an explicit start, end and active flag. Spend posts an
 * expense and returns the raw response, so a test can read either a status or a problem text. Each
 * test works under its own user id in the shared ApiFactory.
 */
using PleasePayMe.Api.Contracts;

namespace PleasePayMe.Api.Tests;

/// <summary>The rules of BudgetService that the /api/me routes rest on.</summary>
public sealed class BudgetRulesTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.UtcNow);

    private static async Task<BudgetStatusOut> Create(HttpClient client, decimal total, DateOnly start, DateOnly end, string name = "B", bool isActive = true) =>
        await (await client.Post("/api/me/budgets", new BudgetCreateIn(total, end, name, start, isActive))).Read<BudgetStatusOut>();

    /// <summary>
    /// Returns the response unread, since some of these calls are expected to be refused.
    /// </summary>
    private static Task<HttpResponseMessage> Spend(HttpClient client, decimal amount, DateOnly? day = null, long? budgetId = null) =>
        client.Post("/api/me/expenses", new ExpenseCreateIn(amount, null, day, budgetId));

    [Fact]
    public async Task Daily_limit_adds_todays_spending_back()
    {
        var client = factory.ClientFor(201);
        // The period runs from yesterday to two days ahead, so today leaves 3 days.
        await Create(client, 1000m, Today.AddDays(-1), Today.AddDays(2));
        await Spend(client, 100m, Today.AddDays(-1));
        var afterOne = await (await Spend(client, 60m)).Read<BudgetStatusOut>();
        var over = await (await Spend(client, 300m)).Read<BudgetStatusOut>();

        // (1000 - 100 - 60 + 60) / 3 days = 300, of which 60 is spent today.
        Assert.Equal((3, 300m, 240m, false), (afterOne.DaysLeft, afterOne.DailyLimit, afterOne.RemainingToday, afterOne.IsOverDaily));
        // After the 300, today holds 360 of the 460 spent. (1000 - 460 + 360) / 3 is still 300, so
        // today's remainder is 300 - 360 = -60, and only the daily flag is over.
        Assert.Equal((300m, -60m, true, false), (over.DailyLimit, over.RemainingToday, over.IsOverDaily, over.IsOverBudget));
    }

    [Fact]
    public async Task Expired_budget_has_no_daily_figures_and_takes_no_expense_today()
    {
        var client = factory.ClientFor(202);
        // The period ended yesterday, so the budget is already expired today.
        var expired = await Create(client, 500m, Today.AddDays(-10), Today.AddDays(-1));

        // An expired budget has no days left, and its daily limit and today's remainder are zero.
        Assert.Equal((true, 0, 0m, 0m), (expired.IsExpired, expired.DaysLeft, expired.DailyLimit, expired.RemainingToday));
        // A null day means today, which is outside the period; only the start of the message is
        // checked.
        Assert.StartsWith("Дата вне периода бюджета", await (await Spend(client, 5m)).Problem());
        // Two days ago lies inside the period, so 600 is taken even though it exceeds the 500
        // total. Remaining is -100, and only the whole-budget flag is set.
        var inside = await (await Spend(client, 600m, Today.AddDays(-2))).Read<BudgetStatusOut>();
        Assert.Equal((-100m, true, false), (inside.Remaining, inside.IsOverBudget, inside.IsOverDaily));
    }

    [Fact]
    public async Task Expense_dates_are_checked_against_today_and_the_active_period()
    {
        var client = factory.ClientFor(203);
        var active = await Create(client, 100m, Today.AddDays(-2), Today.AddDays(5));
        var inactive = await Create(client, 100m, Today.AddDays(-2), Today.AddDays(5), isActive: false);

        // Tomorrow lies inside the period, so this refusal comes from the rule against future
        // dates.
        Assert.Equal("Нельзя добавить трату на будущую дату", await (await Spend(client, 1m, Today.AddDays(1), active.Budget.Id)).Problem());
        // Three days ago is before the period's start.
        Assert.StartsWith("Дата вне периода бюджета", await (await Spend(client, 1m, Today.AddDays(-3), active.Budget.Id)).Problem());
        // An inactive budget takes any past date.
        Assert.Equal(1m, (await (await Spend(client, 1m, Today.AddDays(-30), inactive.Budget.Id)).Read<BudgetStatusOut>()).TotalSpent);
        // A user with no budget at all is told to set one first.
        Assert.Equal("Сначала задай бюджет: /budget", await (await Spend(factory.ClientFor(1203), 1m)).Problem());
    }

    [Fact]
    public async Task Budget_resolution_explicit_then_selected_then_newest_active()
    {
        var client = factory.ClientFor(204);
        var older = await Create(client, 100m, Today, Today.AddDays(3), "older");
        var newer = await Create(client, 100m, Today, Today.AddDays(3), "newer");
        var inactive = await Create(client, 100m, Today, Today.AddDays(3), "inactive", isActive: false);

        // With nothing selected and no id, the newest active budget wins; the inactive one is
        // newer but is skipped.
        Assert.Equal(newer.Budget.Id, (await client.Get<BudgetStatusOut>("/api/me/budget")).Budget.Id);
        // An explicit id reaches even an inactive budget.
        Assert.Equal(inactive.Budget.Id, (await client.Get<BudgetStatusOut>($"/api/me/budget?budget_id={inactive.Budget.Id}")).Budget.Id);
        await client.PostAsync($"/api/me/budgets/{older.Budget.Id}/select", null);
        // Once a budget is selected, the selection beats the newest active one.
        Assert.Equal(older.Budget.Id, (await client.Get<BudgetStatusOut>("/api/me/budget")).Budget.Id);
        // Another user's id is not found, with no fallback.
        Assert.Equal("Сначала задай бюджет: /budget", await (await factory.ClientFor(1204).GetAsync($"/api/me/budget?budget_id={older.Budget.Id}")).Problem());
    }

    [Fact]
    public async Task Paging_clamps_and_totals_cover_the_whole_set()
    {
        var client = factory.ClientFor(205);
        await Create(client, 1000m, Today.AddDays(-5), Today);
        // Amount i is spent i-1 days before today, so 1 is spent today and 5 on the period's first
        // day, for a total of 15.
        for (var i = 1; i <= 5; i++)
            await Spend(client, i, Today.AddDays(-i + 1));

        var past = await client.Get<ExpensesPageOut>("/api/me/expenses?page=10&page_size=2");
        var negative = await client.Get<ExpensesPageOut>("/api/me/expenses?page=-3&page_size=0");
        var huge = await client.Get<ExpensesPageOut>("/api/me/expenses?page_size=1000");

        // Pages are numbered from 0: five items at two per page make 3 pages, and page 10 is
        // clamped to the last page, 2.
        Assert.Equal((2, 3, 5, 15m), (past.Page, past.TotalPages, past.TotalCount, past.TotalSum));
        // The last page holds only the amount 5, the earliest spent, so items run newest first.
        Assert.Equal(5m, Assert.Single(past.Items).Amount);
        // A negative page becomes 0, and a zero page size becomes 8.
        Assert.Equal((0, 8), (negative.Page, negative.PageSize));
        Assert.Equal([1m, 2m, 3m, 4m, 5m], negative.Items.Select(e => e.Amount));
        // Oversized page sizes are cut to 100.
        Assert.Equal(100, huge.PageSize);
    }

    [Fact]
    public async Task Range_is_ordered_and_at_most_93_days()
    {
        var client = factory.ClientFor(206);
        var url = (DateOnly from, DateOnly to) => $"/api/me/expenses/range?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}";

        // A "to" date before the "from" date is refused.
        Assert.Equal("Дата «до» не может быть раньше даты «с»", await (await client.GetAsync(url(Today, Today.AddDays(-1)))).Problem());
        // The span counted is to minus from: 94 days is refused.
        Assert.Equal("Диапазон не больше 93 дней", await (await client.GetAsync(url(Today.AddDays(-94), Today))).Problem());
        // A span of 93 days passes, and a user with no expenses gets an empty list.
        Assert.Empty((await client.Get<ExpensesRangeOut>(url(Today.AddDays(-93), Today))).Items);
    }
}
