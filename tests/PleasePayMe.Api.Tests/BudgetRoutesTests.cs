/*
 * Exercises each /api/me budget and expense route end to end through HTTP clients from the shared
 * ApiFactory fixture, one route per test. Each test works under its own user id from ClientFor,
 * and a second id such as 1102 checks that another user sees none of the first user's data. Dates
 * are offsets from the UTC date read once when the class loads. The helpers create budgets and
 * expenses, and the ids from their responses feed the later calls.
 */
using System.Net;
using System.Net.Http.Json;
using PleasePayMe.Api.Contracts;

namespace PleasePayMe.Api.Tests;

/// <summary>One test a route of /api/me (MeController over BudgetService).</summary>
public sealed class BudgetRoutesTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Every expected date is an offset from this value, so a budget made by CreateBudget runs from
    /// five days ago to nine days ahead.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>
    /// Posts a budget spanning Today-5 to Today+9 and returns its status; select marks it as the
    /// user's selected budget.
    /// </summary>
    private static async Task<BudgetStatusOut> CreateBudget(HttpClient client, decimal total = 1000m, string name = "B", bool select = false) =>
        await (await client.Post("/api/me/budgets", new BudgetCreateIn(total, Today.AddDays(9), name, Today.AddDays(-5), Select: select)))
            .Read<BudgetStatusOut>();

    /// <summary>
    /// Leaving day or budgetId null lets the service choose them: the tests below show that a null
    /// day lands on today and a null budget id lands on the user's current budget.
    /// </summary>
    private static async Task AddExpense(HttpClient client, decimal amount, DateOnly? day = null, long? budgetId = null) =>
        await (await client.Post("/api/me/expenses", new ExpenseCreateIn(amount, "n", day, budgetId))).Read<BudgetStatusOut>();

    [Fact]
    public async Task Me_answers_the_token_claims()
    {
        // ClientFor carries the id and names as token claims, and the route echoes them back with
        // the last field null, since no value was given for it.
        var me = await factory.ClientFor(101, "Ann", "Lee", "ann").Get<AuthUserOut>("/api/me");

        Assert.Equal(new AuthUserOut(101, "Ann", "Lee", "ann", null), me);
        // Without a token, the same route answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.Anonymous().GetAsync("/api/me")).StatusCode);
    }

    [Fact]
    public async Task Create_and_list_budgets()
    {
        var client = factory.ClientFor(102);
        var created = await CreateBudget(client, 2000m, "Отпуск", select: true);

        // Period, name and total come back as posted; the currency is RUB and the budget starts
        // active.
        Assert.Equal(new BudgetOut(created.Budget.Id, 102, "Отпуск", 2000m, Today.AddDays(-5), Today.AddDays(9), "RUB", true), created.Budget);
        Assert.True(created.Selected);
        var list = await client.Get<BudgetsListOut>("/api/me/budgets");
        Assert.Equal(created.Budget.Id, Assert.Single(list.Items).Budget.Id);
        // User 1102 has made nothing, so the list is scoped to the caller rather than shared.
        Assert.Empty((await factory.ClientFor(1102).Get<BudgetsListOut>("/api/me/budgets")).Items);
    }

    [Fact]
    public async Task Update_budget_and_reset_expenses()
    {
        var client = factory.ClientFor(103);
        var budget = await CreateBudget(client);
        await AddExpense(client, 50m, budgetId: budget.Budget.Id);

        // The update gives only the total, the name and the reset flag. The expected end date is
        // still Today+9, so omitted fields keep their values, and the reset clears the 50 spent.
        var updated = await (await client.Put($"/api/me/budgets/{budget.Budget.Id}", new BudgetUpdateIn(1500m, Name: "New", ResetExpenses: true)))
            .Read<BudgetStatusOut>();

        Assert.Equal(("New", 1500m, Today.AddDays(9)), (updated.Budget.Name, updated.Budget.TotalAmount, updated.Budget.EndDate));
        Assert.Equal(0m, updated.TotalSpent);
    }

    [Fact]
    public async Task Deactivating_the_selected_budget_moves_the_selection()
    {
        var client = factory.ClientFor(104);
        var first = await CreateBudget(client, name: "first");
        var second = await CreateBudget(client, name: "second", select: true);

        // The body is an anonymous object using the snake_case name is_active, which is the name
        // the route binds.
        var res = await client.PatchAsync($"/api/me/budgets/{second.Budget.Id}/active", JsonContent.Create(new { is_active = false }));
        var off = await res.Read<BudgetStatusOut>();

        Assert.False(off.Budget.IsActive);
        Assert.False(off.Selected);
        // Once the selected budget is switched off, the selection passes to the remaining active
        // budget, the first one.
        Assert.True((await client.Get<BudgetStatusOut>($"/api/me/budget?budget_id={first.Budget.Id}")).Selected);
    }

    [Fact]
    public async Task Delete_budget_removes_it_with_its_expenses()
    {
        var client = factory.ClientFor(105);
        var budget = await CreateBudget(client);
        await AddExpense(client, 10m, budgetId: budget.Budget.Id);

        var res = await client.DeleteAsync($"/api/me/budgets/{budget.Budget.Id}");

        Assert.Equal(HttpStatusCode.NoContent, res.StatusCode);
        Assert.Empty((await client.Get<BudgetsListOut>("/api/me/budgets")).Items);
        // all=true counts expenses over every budget of the user, so zero shows the expense was
        // removed along with its budget.
        Assert.Equal(0, (await client.Get<ExpensesPageOut>("/api/me/expenses?all=true")).TotalCount);
        // A second delete of the same id answers with the budget-not-found problem text.
        Assert.Equal("Бюджет не найден", await (await client.DeleteAsync($"/api/me/budgets/{budget.Budget.Id}")).Problem());
    }

    [Fact]
    public async Task Select_and_get_budget()
    {
        var client = factory.ClientFor(106);
        var older = await CreateBudget(client, name: "older");
        var newer = await CreateBudget(client, name: "newer");

        // No body is sent; the id in the route alone chooses the budget.
        var selected = await (await client.PostAsync($"/api/me/budgets/{older.Budget.Id}/select", null)).Read<BudgetStatusOut>();

        Assert.True(selected.Selected);
        // Without budget_id, the current-budget route answers the selected budget, not the newer
        // one.
        Assert.Equal(older.Budget.Id, (await client.Get<BudgetStatusOut>("/api/me/budget")).Budget.Id);
        var named = await client.Get<BudgetStatusOut>($"/api/me/budget?budget_id={newer.Budget.Id}");
        // Naming a budget by id returns it without changing the selection, so Selected is false.
        Assert.Equal((newer.Budget.Id, false), (named.Budget.Id, named.Selected));
    }

    [Fact]
    public async Task Upsert_creates_then_updates_the_current_budget()
    {
        var client = factory.ClientFor(107);

        // With no budget yet, the upsert creates one and selects it; the positional flag is false
        // here.
        var created = await (await client.Put("/api/me/budget", new BudgetUpsertIn(900m, Today.AddDays(2), false, "Up", StartDate: Today)))
            .Read<BudgetStatusOut>();
        // No budget id is given, so the 30 lands on the budget just created.
        await AddExpense(client, 30m);
        // The second upsert edits the same budget instead of creating another; with its flag true,
        // it answers zero spent, clearing the 30.
        var updated = await (await client.Put("/api/me/budget", new BudgetUpsertIn(1200m, Today.AddDays(5), true, null)))
            .Read<BudgetStatusOut>();

        Assert.True(created.Selected);
        Assert.Equal(created.Budget.Id, updated.Budget.Id);
        Assert.Equal((1200m, Today.AddDays(5), 0m), (updated.Budget.TotalAmount, updated.Budget.EndDate, updated.TotalSpent));
    }

    [Fact]
    public async Task Expenses_page_by_period_day_and_all_budgets()
    {
        var client = factory.ClientFor(108);
        var a = await CreateBudget(client, name: "a");
        var b = await CreateBudget(client, name: "b");
        await AddExpense(client, 10m, Today.AddDays(-1), a.Budget.Id);
        await AddExpense(client, 20m, Today, a.Budget.Id);
        await AddExpense(client, 40m, Today, b.Budget.Id);

        // Given only budget_id, the page covers both of budget a's expenses: 10 + 20 = 30.
        var period = await client.Get<ExpensesPageOut>($"/api/me/expenses?budget_id={a.Budget.Id}");
        // spent_at narrows the page to one day, formatted as yyyy-MM-dd.
        var day = await client.Get<ExpensesPageOut>($"/api/me/expenses?budget_id={a.Budget.Id}&spent_at={Today.AddDays(-1):yyyy-MM-dd}");
        var all = await client.Get<ExpensesPageOut>("/api/me/expenses?all=true");
        // all=true crosses budgets; with today's date it keeps 20 from a and 40 from b, giving 60
        // in two items.
        var allToday = await client.Get<ExpensesPageOut>($"/api/me/expenses?all=true&spent_at={Today:yyyy-MM-dd}");

        Assert.Equal((2, 30m, a.Budget.Id), (period.TotalCount, period.TotalSum, period.BudgetId));
        Assert.Equal(10m, Assert.Single(day.Items).Amount);
        Assert.Equal((3, 70m), (all.TotalCount, all.TotalSum));
        Assert.Equal((2, 60m), (allToday.TotalCount, allToday.TotalSum));
    }

    [Fact]
    public async Task Expenses_in_range()
    {
        var client = factory.ClientFor(109);
        var budget = await CreateBudget(client);
        await AddExpense(client, 1m, Today.AddDays(-4));
        await AddExpense(client, 2m, Today.AddDays(-2));
        await AddExpense(client, 3m, Today);

        // The window from -3 to -1 holds only the expense made two days ago; the expenses at -4
        // and today fall outside it.
        var range = await client.Get<ExpensesRangeOut>(
            $"/api/me/expenses/range?from={Today.AddDays(-3):yyyy-MM-dd}&to={Today.AddDays(-1):yyyy-MM-dd}&budget_id={budget.Budget.Id}");

        Assert.Equal(2m, Assert.Single(range.Items).Amount);
    }

    [Fact]
    public async Task Add_expense_answers_the_new_status_of_the_named_budget()
    {
        var client = factory.ClientFor(110);
        var named = await CreateBudget(client, name: "named");
        await CreateBudget(client, name: "selected", select: true);

        // The answer is the status of the named budget, not the selected one. With no day given,
        // the expense counts as today, so spent today equals the 120.
        var status = await (await client.Post("/api/me/expenses", new ExpenseCreateIn(120m, "кофе", null, named.Budget.Id))).Read<BudgetStatusOut>();

        Assert.Equal((named.Budget.Id, 120m, 120m), (status.Budget.Id, status.TotalSpent, status.SpentToday));
        // A zero expense amount is refused with a service problem text, unlike the zero budget
        // total in the last test.
        Assert.Equal("Сумма траты должна быть больше нуля", await (await client.Post("/api/me/expenses", new ExpenseCreateIn(0m, null, null, null))).Problem());
    }

    [Fact]
    public async Task Undo_last_expense_then_nothing_to_undo()
    {
        var client = factory.ClientFor(111);
        await CreateBudget(client);
        await AddExpense(client, 5m);
        await AddExpense(client, 7m);

        // Each undo removes the most recent expense: first the 7, leaving 5 spent; the next call
        // removes the 5.
        var undone = await (await client.DeleteAsync("/api/me/expenses/last")).Read<UndoExpenseOut>();
        await client.DeleteAsync("/api/me/expenses/last");

        Assert.Equal((7m, 5m), (undone.DeletedAmount, undone.Status.TotalSpent));
        // With nothing left to undo, the route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/me/expenses/last")).StatusCode);
    }

    [Fact]
    public async Task Invalid_bodies_get_the_framework_400()
    {
        var client = factory.ClientFor(112);

        // The second positional argument is the end date. A zero total fails model validation, and
        // the 400 body names the TotalAmount field.
        var zeroTotal = await client.Post("/api/me/budgets", new BudgetCreateIn(0m, Today));
        var inverted = await client.Post("/api/me/budgets", new BudgetCreateIn(10m, Today.AddDays(-1), StartDate: Today));

        Assert.Equal(HttpStatusCode.BadRequest, zeroTotal.StatusCode);
        Assert.Contains("TotalAmount", await zeroTotal.Content.ReadAsStringAsync());
        // An end date before the start passes validation, and the service refuses it with its own
        // message.
        Assert.Equal("Дата окончания не может быть раньше даты начала", await inverted.Problem());
    }
}
