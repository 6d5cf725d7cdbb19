/*
 * Tests the /api/me/jobs routes and the key-guarded /api/budgets admin routes over HTTP. Job
 * builds a request with a fixed salary of 1000 so pay amounts are easy to check, and Create posts
 * it and reads back the JobOut. Budget makes a budget for a given user and returns only its id.
 * The admin tests reach their routes through factory.Admin() and share the class's ApiFactory, so
 * they look for their own ids instead of comparing whole lists.
 */
using System.Net;
using PleasePayMe.Api.Contracts;

namespace PleasePayMe.Api.Tests;

/// <summary>One test a route of /api/me/jobs (JobsController over JobService) and /api/budgets.</summary>
public sealed class JobAndAdminRoutesTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>
    /// The salary is fixed at 1000; the policy string and first-pay percent default to
    /// next_business_day and 50.
    /// </summary>
    private static JobUpsertIn Job(string name, int[] payDays, string policy = "next_business_day", decimal percent = 50m, bool isActive = true) =>
        new(name, 1000m, payDays, percent, policy, isActive);

    private static async Task<JobOut> Create(HttpClient client, JobUpsertIn job) =>
        await (await client.Post("/api/me/jobs", job)).Read<JobOut>();

    [Fact]
    public async Task Create_job_answers_201_with_location_and_next_pays()
    {
        var client = factory.ClientFor(301);

        // Pay days are given out of order as [25, 10], with 40 percent on the first pay.
        var res = await client.Post("/api/me/jobs", Job("Office", [25, 10], "advance_business_day", 40m));
        var job = await res.Read<JobOut>();

        Assert.Equal(HttpStatusCode.Created, res.StatusCode);
        // The 201 response carries a Location header pointing at the new job.
        Assert.EndsWith($"/api/me/jobs/{job.Id}", res.Headers.Location!.ToString());
        // Pay days come back sorted.
        Assert.Equal([10, 25], job.PayDays);
        Assert.Equal((40m, "advance_business_day", "RUB"), (job.FirstPayPercent, job.WeekendPolicy, job.Currency));
        // The response lists four upcoming pays.
        Assert.Equal(4, job.NextPays.Count);
        // The first pay day, the 10th, gets 40 percent of 1000, which is 400; the 25th gets the
        // other 60 percent, 600.
        Assert.All(job.NextPays, p => Assert.Equal(p.ScheduledDay == 10 ? (40m, 400m) : (60m, 600m), (p.Percent, p.Amount)));
    }

    [Fact]
    public async Task List_jobs_active_first()
    {
        var client = factory.ClientFor(302);
        var inactive = await Create(client, Job("old", [1], isActive: false));
        var active = await Create(client, Job("main", [15]));

        var list = await client.Get<JobsListOut>("/api/me/jobs");

        // The active job is listed first even though it was created after the inactive one.
        Assert.Equal([active.Id, inactive.Id], list.Items.Select(j => j.Id));
    }

    [Fact]
    public async Task Get_job_is_the_owners_only()
    {
        var client = factory.ClientFor(303);
        var job = await Create(client, Job("mine", [5]));

        // JobComparer compares only the id, the name and the next pays.
        Assert.Equal(job, await client.Get<JobOut>($"/api/me/jobs/{job.Id}"), JobComparer);
        // Another user asking for the same id gets the job-not-found problem.
        Assert.Equal("Работа не найдена", await (await factory.ClientFor(1303).GetAsync($"/api/me/jobs/{job.Id}")).Problem());
    }

    [Fact]
    public async Task Update_job_replaces_every_field()
    {
        var client = factory.ClientFor(304);
        var job = await Create(client, Job("before", [5, 20]));

        // The policy string may combine names with a comma.
        var updated = await (await client.Put($"/api/me/jobs/{job.Id}", new JobUpsertIn("after", 3000m, [7], 10m, "pay_day_to_preceding,advance_business_day", false)))
            .Read<JobOut>();

        // With a single pay day left, the 10 percent given is replaced by 100.
        Assert.Equal(("after", 3000m, 100m, "pay_day_to_preceding,advance_business_day", false), (updated.Name, updated.SalaryAmount, updated.FirstPayPercent, updated.WeekendPolicy, updated.IsActive));
        Assert.Equal([7], updated.PayDays);
    }

    [Fact]
    public async Task Delete_job_answers_204()
    {
        var client = factory.ClientFor(305);
        var job = await Create(client, Job("gone", [5]));

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/me/jobs/{job.Id}")).StatusCode);
        Assert.Empty((await client.Get<JobsListOut>("/api/me/jobs")).Items);
    }

    [Fact]
    public async Task Invalid_weekend_policy_or_pay_days_are_refused()
    {
        var client = factory.ClientFor(306);

        // An unknown policy name is refused with a message containing this text.
        Assert.Contains("Weekend policy is invalid", await (await client.Post("/api/me/jobs", Job("x", [5], "sometimes"))).Problem());
        // Three pay days exceed the limit of two.
        Assert.Equal("Можно выбрать максимум 2 дня выплаты", await (await client.Post("/api/me/jobs", Job("x", [1, 2, 3]))).Problem());
    }

    [Fact]
    public async Task Admin_lists_every_users_active_budgets()
    {
        var ann = await Budget(311, "ann");
        // This inactive budget must not appear in the admin list.
        await Budget(311, "ann-off", isActive: false);
        var bob = await Budget(312, "bob");

        var list = await factory.Admin().Get<BudgetsListOut>("/api/budgets");

        var ids = list.Items.Select(s => s.Budget.Id).ToList();
        // The test uses Contains rather than equality, since other tests in the class add budgets
        // for other users.
        Assert.Contains(ann, ids);
        Assert.Contains(bob, ids);
        Assert.All(list.Items, s => Assert.True(s.Budget.IsActive));
    }

    [Fact]
    public async Task Admin_reads_a_users_oldest_active_budget_or_404()
    {
        var oldest = await Budget(313, "first");
        var second = await Budget(313, "second");

        // With no budget_id, the admin route answers the user's oldest active budget, here the
        // first one made.
        Assert.Equal(oldest, (await factory.Admin().Get<BudgetStatusOut>("/api/budgets/313")).Budget.Id);
        Assert.Equal(second, (await factory.Admin().Get<BudgetStatusOut>($"/api/budgets/313?budget_id={second}")).Budget.Id);
        // A user with no budget answers 404 here, unlike the expenses route below.
        Assert.Equal(HttpStatusCode.NotFound, (await factory.Admin().GetAsync("/api/budgets/1313")).StatusCode);
    }

    [Fact]
    public async Task Admin_reads_a_budgets_expenses_page()
    {
        var budget = await Budget(314, "spent");
        var client = factory.ClientFor(314);
        await client.Post("/api/me/expenses", new ExpenseCreateIn(3m, null, Today.AddDays(-1), budget));
        await client.Post("/api/me/expenses", new ExpenseCreateIn(4m, null, Today, budget));

        // Filtered to today, only the 4 remains.
        var page = await factory.Admin().Get<ExpensesPageOut>($"/api/budgets/314/expenses?spent_at={Today:yyyy-MM-dd}");
        var all = await factory.Admin().Get<ExpensesPageOut>("/api/budgets/314/expenses?page_size=1");
        var none = await factory.Admin().Get<ExpensesPageOut>("/api/budgets/1314/expenses");

        Assert.Equal((budget, 4m), (page.BudgetId, Assert.Single(page.Items).Amount));
        // A page size of 1 splits the two expenses into two pages, while the totals still cover
        // both: 3 + 4 = 7.
        Assert.Equal((2, 2, 7m), (all.TotalPages, all.TotalCount, all.TotalSum));
        // A user without a budget gets an empty page with no budget id, not a 404.
        Assert.Equal((0, null), (none.TotalCount, none.BudgetId));
    }

    [Fact]
    public async Task Admin_routes_refuse_a_missing_or_wrong_key()
    {
        var wrong = factory.Anonymous();
        // A wrong X-API-KEY is refused the same way as a missing one.
        wrong.DefaultRequestHeaders.Add("X-API-KEY", "nope");

        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.Anonymous().GetAsync("/api/budgets")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.GetAsync("/api/budgets/1/expenses")).StatusCode);
    }

    /// <summary>
    /// Each budget runs from three days ago to three days ahead with a total of 100.
    /// </summary>
    private async Task<long> Budget(long userId, string name, bool isActive = true) =>
        (await (await factory.ClientFor(userId).Post("/api/me/budgets", new BudgetCreateIn(100m, Today.AddDays(3), name, Today.AddDays(-3), isActive)))
            .Read<BudgetStatusOut>()).Budget.Id;

    /// <summary>
    /// Equality rests on these three fields only, so other fields of the two responses may differ.
    /// </summary>
    private static readonly IEqualityComparer<JobOut> JobComparer = EqualityComparer<JobOut>.Create(
        (a, b) => a!.Id == b!.Id && a.Name == b.Name && a.NextPays.SequenceEqual(b.NextPays));
}
