/*
 * Turns a DomainException thrown further down the pipeline into a JSON ProblemDetails response
 * whose status depends on the exception's type; any other exception passes through untouched.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PleasePayMe.Application.Exceptions;
using PleasePayMe.Domain;

namespace PleasePayMe.Api.Middleware;

public sealed class DomainExceptionMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await next(context);
        }
        catch (DomainException ex)
        {
            // Matching is on the runtime type's simple name, so only classes named exactly like
            // these two map to 404 and 403; a subclass with another name, and every other
            // DomainException, gives 400.
            var status = ex.GetType().Name switch
            {
                nameof(NotFoundException) => StatusCodes.Status404NotFound,
                nameof(ForbiddenException) => StatusCodes.Status403Forbidden,
                _ => StatusCodes.Status400BadRequest,
            };
            var problem = new ProblemDetails
            {
                Title = ex.GetType().Name,
                Detail = ex.Message,
                Status = status,
            };
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsJsonAsync(problem);
        }
    }
}
