using System.Net.Http;

/// <summary>Network-related exception that may be retryable (not permanent like license invalid).</summary>
public class NetworkingException : System.Exception { }

/// <summary>Response was not JSON or was otherwise unparseable.</summary>
public class NetworkingExceptionUnparseable : System.Exception { }

/// <summary>Firebase initialisation or Auth network errors. Retry may succeed.</summary>
public class FirebaseNetworkException : System.Exception
{
    /// <summary>
    /// Holds the same text as Exception.Message, set in the constructor.
    /// </summary>
    public string message;
    public FirebaseNetworkException(string message) : base(message) { this.message = message; }
}

/// <summary>
/// Wrong email/password or unknown account. Must not be retried by HTTP/transport logic
/// (same class as DeviceLimit/License — permanent until the user fixes credentials).
/// </summary>
public class AuthInvalidCredentialsException : System.Exception
{
    public AuthInvalidCredentialsException(string message) : base(message) { }
}

/// <summary>
/// Separate from NetworkingException; catch blocks for that type will not catch this one, since
/// neither derives from the other.
/// </summary>
public class NoConnectionException : System.Exception
{
    public NoConnectionException(string message) : base(message) { }
}

public class DeviceLimitException : System.Exception
{
    /// <summary>
    /// Values as passed by the thrower; they are not validated here against each other.
    /// </summary>
    public int activeDevices;
    public int maxDevices;
    public DeviceLimitException(string message, int activeDevices, int maxDevices) : base(message)
    {
        this.activeDevices = activeDevices;
        this.maxDevices    = maxDevices;
    }
}

public class LicenseExpiredException : System.Exception
{
    /// <summary>
    /// May be null when the expiry date is not known.
    /// </summary>
    public string expiryDateIso;
    public LicenseExpiredException(string message, string expiryDateIso = null) : base(message)
    {
        this.expiryDateIso = expiryDateIso;
    }
}

public class SyncDeniedException : System.Exception
{
    public SyncDeniedException(string message) : base(message) { }
}

public class SessionExpiredException : System.Exception
{
    public SessionExpiredException(string message) : base(message) { }
}

public class RemoteFileNotFoundException : System.Exception
{
    public RemoteFileNotFoundException(string message) : base(message) { }
}
