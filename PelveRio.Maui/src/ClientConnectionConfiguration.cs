/*
 * Reads and writes the connections.json settings file in the given app-data folder, holding a
 * required Global and an optional Tenant PostgreSQL connection string. Load parses and validates
 * the file, leaving Connections unset when the file is missing or unreadable. SaveAsync runs the
 * same Validate check before writing, so a bad value never reaches disk.
 */
using System.IO;
using System.Text.Json;
using Npgsql;


namespace PelveRio.Maui;

/// <summary>
/// The connections.json file:
/// { "ConnectionStrings": { "Global": "...", "Tenant": "..." } }.
/// </summary>
public sealed class ClientConnectionConfiguration
{
    public required string FilePath { get; init; }
    public bool IsConfigured { get; set; }
    /// <summary>
    /// Stays null unless Load found a file whose strings passed validation.
    /// </summary>
    public Dictionary<string, string?> Connections { get; private set; } = null!;

    public static ClientConnectionConfiguration Load(string appData)
    {
        var cfg = new ClientConnectionConfiguration
        {
            FilePath = Path.Combine(appData, "connections.json"),
        };

        // A missing file is not an error: the caller gets FilePath with Connections unset.
        if (!File.Exists(cfg.FilePath))
            return cfg;

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(cfg.FilePath));
            var cs = doc.RootElement.GetProperty("ConnectionStrings");
            // A JSON null Global becomes "", which then fails Validate with no Host.
            string global = cs.GetProperty("Global").GetString() ?? "";
            // Tenant may be absent or blank; only a non-blank tenant is validated.
            string? tenant = cs.TryGetProperty("Tenant", out var t) ? t.GetString() : null;
            Validate(global);
            if (!string.IsNullOrWhiteSpace(tenant)) Validate(tenant);
            cfg.Connections = new()
            {
                ["ConnectionStrings:Global"] = global,
                ["ConnectionStrings:Tenant"] = tenant,
            };
            cfg.IsConfigured = true;
        }
        catch (Exception ex) when (
            ex is JsonException or ArgumentException or InvalidOperationException
            or KeyNotFoundException or IOException or UnauthorizedAccessException)
        {
            // Fall through — the setup wizard will let them recover
        }

        return cfg;
    }

    /// <summary>
    /// Both strings are validated before any file I/O, so an ArgumentException leaves the existing
    /// file untouched.
    /// </summary>
    public async Task SaveAsync(string global, string? tenant)
    {
        Validate(global);
        if (!string.IsNullOrWhiteSpace(tenant)) Validate(tenant);
        var payload = new
        {
            ConnectionStrings = new
            {
                Global = global,
                Tenant = tenant ?? "",
            },
        };
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        // Writing to a temp file and then moving it over the target means an interrupted write
        // leaves the previous file in place instead of a partial one.
        string tempPath = FilePath + ".tmp";
        await File.WriteAllTextAsync(tempPath, json);
        File.Move(tempPath, FilePath, overwrite: true);
    }

    /// <summary>
    /// Only Host, Database and Username are required. For example, "Host=db;Database=reports"
    /// throws because it has no Username. Password is not checked.
    /// </summary>
    private static void Validate(string value)
    {
        var b = new NpgsqlConnectionStringBuilder(value);
        if (string.IsNullOrWhiteSpace(b.Host)
            || string.IsNullOrWhiteSpace(b.Database)
            || string.IsNullOrWhiteSpace(b.Username))
            throw new ArgumentException("Host, Database and Username are required.");
    }
}
