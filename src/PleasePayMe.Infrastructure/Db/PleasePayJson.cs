using System.Text.Json;

namespace PleasePayMe.Infrastructure.Db;

/// <summary>
/// JSON as the bot and the mini app speak it: snake_case_lower names.
/// </summary>
public static class PleasePayJson
{
    public static void ConfigureJsonSerializerOptions(JsonSerializerOptions options)
    {
        options.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
    }
}
