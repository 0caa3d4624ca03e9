using System;
using System.IO;
using System.Text.Json;

namespace TalroLin.Agent.Services;

/// <summary>
/// Small JSON settings file kept in the user's application data folder. This is the
/// "select server, folder and event" step that keeps the full app out of the upload path.
/// </summary>
public class AgentSettings
{
    /// <summary>
    /// Read once from the environment when the object is built, so a saved ServerUrl from the file
    /// takes the place of this default.
    /// </summary>
    public string ServerUrl { get; set; } = TalroLinApi.DefaultBaseUrl;
    public string? DeviceToken { get; set; }
    public string? AccountName { get; set; }
    public Guid? EventId { get; set; }
    public string? EventName { get; set; }
    public string? WatchFolder { get; set; }
    public bool AutoStart { get; set; } = true;
    public string Theme { get; set; } = "Light";

    /// <summary>
    /// Pairing depends only on the token, so Unpair clearing DeviceToken is enough to make the
    /// device count as unpaired.
    /// </summary>
    public bool IsPaired => !string.IsNullOrWhiteSpace(DeviceToken);
    public bool IsConfigured => IsPaired && EventId is not null && !string.IsNullOrWhiteSpace(WatchFolder);

    private static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalroLin");
    private static string FilePath => Path.Combine(Dir, "agent.json");
    private static string BackupPath => FilePath + ".bak";

    /// <summary>Loads the primary settings file, falling back to the last-good backup when the primary is corrupt.</summary>
    public static AgentSettings Load()
    {
        // Each file is tried in turn; if both are missing or unreadable the defaults apply, and
        // they count as unpaired because there is no token.
        return TryLoad(FilePath) ?? TryLoad(BackupPath) ?? new AgentSettings();
    }

    private static AgentSettings? TryLoad(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // Deserialize can return null for a file holding the JSON literal null, and that
                // also falls through to the next source.
                return JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(path));
            }
        }
        catch
        {
            // A corrupt settings file must never wedge the agent. Fall through.
        }
        return null;
    }

    /// <summary>
    /// Atomic write: serialize to a temp file, then Replace()/Move() it into place so a crash
    /// mid-write can never leave a half-written agent.json. The previous primary file is kept
    /// as agent.json.bak (the last-good backup) before each replace.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Dir);
        var tmp = FilePath + ".tmp";
        // The whole object is serialized, so the derived IsPaired and IsConfigured are written
        // too; they are get-only and ignored again on load.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        if (File.Exists(FilePath))
        {
            // File.Replace needs an existing destination, which is why the first save goes through
            // Move instead.
            File.Replace(tmp, FilePath, BackupPath);
        }
        else
        {
            File.Move(tmp, FilePath);
        }
    }

    /// <summary>The durable on-disk upload queue. Survives restarts, so closing the app never loses work.</summary>
    public static string QueueDbPath
    {
        get
        {
            // Creates the folder on every read so the queue database can be opened before settings
            // have ever been saved.
            Directory.CreateDirectory(Dir);
            return Path.Combine(Dir, "queue.db");
        }
    }
}
