using PleasePayMe.Domain;

namespace PleasePayMe.Application.Exceptions;

/// <summary>DomainExceptionMiddleware answers 404 for this type.</summary>
public class NotFoundException(string message) : DomainException(message);

/// <summary>DomainExceptionMiddleware answers 403 for this type.</summary>
public class ForbiddenException(string message) : DomainException(message);
