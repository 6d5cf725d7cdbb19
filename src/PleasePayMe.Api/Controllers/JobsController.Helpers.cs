using System.Security.Claims;
using PleasePayMe.Api.Contracts;
using PleasePayMe.Domain;

namespace PleasePayMe.Api.Controllers;

public sealed partial class JobsController
{
    /// <summary>
    /// Reads the user_id claim that JwtTokenService writes.
    /// </summary>
    private bool TryGetUserId(out long userId) => long.TryParse(User.FindFirstValue("user_id"), out userId);

    /// <summary>
    /// An unknown weekend policy is the client's mistake, answered as a 400 like the service's own
    /// errors.
    /// </summary>
    private static WeekendPayPolicy ParseWeekendPolicy(string raw)
    {
        try
        {
            return WeekendPolicyCodec.Parse(raw);
        }
        catch (ArgumentException ex)
        {
            throw new DomainException(ex.Message);
        }
    }
}
