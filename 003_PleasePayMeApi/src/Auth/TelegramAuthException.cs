namespace PleasePayMe.Api.Auth;

/// <summary>Thrown when Telegram Login Widget verification cannot proceed.</summary>
public sealed class TelegramAuthException : InvalidOperationException
{
    public TelegramAuthException(string message)
        : base(message)
    {
    }
}
