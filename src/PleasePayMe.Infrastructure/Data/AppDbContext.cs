/*
 * EF Core model of the service's six tables, with keys, a cascade delete and a value conversion
 * set in OnModelCreating.
 */
using Microsoft.EntityFrameworkCore;
using PleasePayMe.Domain;
using PleasePayMe.Domain.Entities;

namespace PleasePayMe.Infrastructure.Data;

public sealed class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    public DbSet<User> Users => Set<User>();
    public DbSet<Budget> Budgets => Set<Budget>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<Job> Jobs => Set<Job>();
    public DbSet<TelegramLinkChallenge> TelegramLinkChallenges => Set<TelegramLinkChallenge>();
    public DbSet<TelegramYandexLink> TelegramYandexLinks => Set<TelegramYandexLink>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<User>().HasKey(u => u.UserId);
        // User ids are Telegram ids or internal Yandex ids supplied by the caller, so the database
        // must not generate them.
        modelBuilder.Entity<User>().Property(u => u.UserId).ValueGeneratedNever();

        // An expense goes with its budget.
        modelBuilder.Entity<Expense>()
            .HasOne<Budget>()
            .WithMany()
            .HasForeignKey(e => e.BudgetId)
            .OnDelete(DeleteBehavior.Cascade);

        // WeekendPayPolicy is a record, so it is stored as its Value string and rebuilt from that
        // string when read.
        modelBuilder.Entity<Job>()
            .Property(j => j.WeekendPolicy)
            .HasConversion(p => p.Value, v => new WeekendPayPolicy(v));

        // The token string itself is the key, so two challenges can't share a token.
        modelBuilder.Entity<TelegramLinkChallenge>().HasKey(c => c.Token);
        modelBuilder.Entity<TelegramYandexLink>().HasKey(l => l.TelegramUserId);
        // The Telegram id is supplied, never generated, giving one link row per Telegram user.
        modelBuilder.Entity<TelegramYandexLink>().Property(l => l.TelegramUserId).ValueGeneratedNever();
    }
}
