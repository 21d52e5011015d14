namespace ZalvaDex.Core.Services;

/// <summary>Where a bundle was lost. Saved as numbers: the order is fixed.</summary>
public enum BundleFailureStage
{
    Unknown,
    Packaging,
    MissingAfterStop,
    CrashRecoveryRepackage,
    SessionStopUnhandled,
    StagedBundleExpired,
    Producing,
    Staging,
    ClientDiagnostics,
    Package = Packaging,
    RetentionExpired = StagedBundleExpired,
}

/// <summary>One line of the local bundle-failure log.</summary>
public sealed class BundleFailureRecord
{
    public DateTime LoggedAtUtc { get; set; }
    public string? ClientVersion { get; set; }
    public BundleFailureStage Stage { get; set; }
    public string? ZipPath { get; set; }
    public string? ExceptionType { get; set; }
    public string? Message { get; set; }
    public string? MissingFileName { get; set; }
    public bool? ExistedAtStop { get; set; }
    public long? SizeAtStop { get; set; }
    public bool? StagingDirExists { get; set; }
}

/// <summary>What the server is told of a <see cref="BundleFailureRecord"/>: no paths, no messages.</summary>
public sealed class BundleFailureReport
{
    public string Stage { get; set; } = "";
    public string LoggedAtUtc { get; set; } = "";
    public string? ExceptionType { get; set; }
    public bool ZipPathKnown { get; set; }
    public string? MissingFileExtension { get; set; }
    public bool MissingFileNameKnown { get; set; }
    public bool? ExistedAtStop { get; set; }
    public long? SizeAtStop { get; set; }
    public bool? StagingDirExists { get; set; }
}
