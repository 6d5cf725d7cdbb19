/*
 * Wraps the rest of the pipeline and converts any uncaught PayMeDomainException into a 400
 * response whose JSON body holds the exception's Code; other exceptions pass through.
 */
using PleasePayMe.Domain.Errors;
using System.Net;

namespace PleasePayMe.Api.Middleware;

public sealed class DomainExceptionMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await next(context);
        }
        catch (PayMeDomainException ex)
        {
            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            await context.Response.WriteAsJsonAsync(new { error = ex.Code });
        }
    }
}
