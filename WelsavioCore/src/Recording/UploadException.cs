namespace Welsavio.Core.Recording;

/// <summary>Failures of the background upload engine, classified so the retry policy is a
/// single switch: transient failures retry with backoff, fatal ones stop the job and keep the
/// directory for the janitor, and a rejected token takes the sign-in path.</summary>
public abstract class UploadException : Exception
{
    protected UploadException(string message) : base(message)
    {
    }

    /// <summary>
    /// Retry is opt-in: only the transient subclass overrides this, so any new subclass defaults to
    /// surfacing at once.
    /// </summary>
    public virtual bool IsAutoRetryable => false;
}

/// <summary>Token rejected (401): the session is over, so retrying the same token is pointless.
/// The user signs in and retries; the recording stays on disk until then.</summary>
public sealed class UploadNotAuthenticatedException : UploadException
{
    /// <summary>
    /// The message is shown to the user as-is through HandoffOutcome.Failed.
    /// </summary>
    public UploadNotAuthenticatedException() : base("You're signed out — sign in and retry.")
    {
    }
}

/// <summary>Network and 5xx failures. Retried on the backoff sequence; if it never succeeds
/// the directory waits for the next launch, exactly like any other failure.</summary>
public sealed class UploadTransientException : UploadException
{
    public UploadTransientException(string message) : base(message)
    {
    }

    public override bool IsAutoRetryable => true;
}

/// <summary>Permanent client error (4xx). Retrying cannot help, so the job stops, the
/// directory is kept, and the next launch surfaces it for a manual retry.</summary>
public sealed class UploadFatalException : UploadException
{
    public UploadFatalException(string message) : base(message)
    {
    }
}
