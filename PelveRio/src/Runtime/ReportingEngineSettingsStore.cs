/*
 * Loads and saves the engine settings as one encrypted file. The settings are serialised to JSON,
 * passed through ISettingsCrypto before they touch disk and back through it on load. A save
 * writes a temporary file and moves it over the target, so an interrupted write leaves the
 * previous file in place.
 */
using System.Text.Json;

namespace PelveRio.Runtime;

public sealed class ReportingEngineSettingsStore
{
    private readonly string _filePath;
    private readonly ISettingsCrypto _crypto;

    public ReportingEngineSettingsStore(string filePath, ISettingsCrypto crypto)
    {
        _filePath = filePath;
        _crypto = crypto;
    }

    /// <summary>
    /// A missing file gives new default settings; a file the crypto cannot read throws from it.
    /// </summary>
    public async Task<ReportingEngineSettings> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_filePath))
            return new ReportingEngineSettings();

        var cipherText = await File.ReadAllTextAsync(_filePath, ct);
        var json = await _crypto.DecryptAsync(cipherText, ct);
        return JsonSerializer.Deserialize<ReportingEngineSettings>(json) ?? new ReportingEngineSettings();
    }

    public async Task SaveAsync(ReportingEngineSettings settings, CancellationToken ct)
    {
        var cipherText = await _crypto.EncryptAsync(JsonSerializer.Serialize(settings), ct);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath))!);
        var tempPath = _filePath + ".tmp";
        await File.WriteAllTextAsync(tempPath, cipherText, ct);
        File.Move(tempPath, _filePath, overwrite: true);
    }
}
