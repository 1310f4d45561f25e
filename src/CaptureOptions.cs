namespace TALNENIX.Monitor;

/// <summary>Optional data attached to one captured exception or message.</summary>
public sealed class CaptureOptions
{
    /// <summary>Level for a captured exception, normalized as message levels are; null keeps "error".</summary>
    public string? Level { get; set; }

    /// <summary>String tags; values under sensitive keys are redacted before sending.</summary>
    public Dictionary<string, string>? Tags { get; set; }

    /// <summary>Free-form context, scrubbed before sending.</summary>
    public Dictionary<string, object?>? Context { get; set; }

    /// <summary>Grouping fingerprint sent with the event.</summary>
    public List<string>? Fingerprint { get; set; }

    /// <summary>Id of the user the event concerns.</summary>
    public string? UserId { get; set; }
}
