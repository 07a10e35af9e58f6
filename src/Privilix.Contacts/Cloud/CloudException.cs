namespace Privilix.Contacts.Cloud;

/// <summary>A cloud call that failed, with a message fit to show and the server's status, if any.</summary>
public sealed class CloudException : Exception
{
    /// <summary>The HTTP status the server answered with; 0 when none came.</summary>
    public int Status { get; }

    public CloudException(string message) : base(message) { }

    public CloudException(string message, Exception inner) : base(message, inner) { }

    public CloudException(string message, int status) : base(message) => Status = status;
}
