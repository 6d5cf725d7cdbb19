namespace PleasePayMe.Domain.Entities;

/// <summary>
/// UserId is the Telegram id or the internal Yandex id; it is given, never generated.
/// </summary>
public sealed class User
{
    public long UserId { get; set; }
    public long? SelectedBudgetId { get; set; }
}
