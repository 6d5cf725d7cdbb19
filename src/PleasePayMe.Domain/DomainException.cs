namespace PleasePayMe.Domain;

/// <summary>
/// A rule of the service was broken; the message is meant for the user.
/// </summary>
public class DomainException(string message) : Exception(message);
