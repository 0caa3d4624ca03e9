namespace TalroLin.Agent.Services;

/// <summary>
/// MTime holds the same UTC tick count that FolderWatcher compares against.
/// </summary>
public record QueueItem(
    string Path, long Size, long MTime, string? Hash,
    UploadState State, int Attempts, string? Error, Guid? EventId);

public record QueueStats(int Pending, int Done, int Duplicate, int Failed);
