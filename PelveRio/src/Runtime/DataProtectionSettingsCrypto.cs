/*
 * Encrypts the settings text with ASP.NET Core Data Protection, keeping its keys in the given
 * folder, so it works on Windows and Linux alike.
 */
using Microsoft.AspNetCore.DataProtection;

namespace PelveRio.Runtime;

public sealed class DataProtectionSettingsCrypto : ISettingsCrypto
{
    private readonly IDataProtector _protector;

    public DataProtectionSettingsCrypto(string keyFolder)
    {
        _protector = DataProtectionProvider
            .Create(new DirectoryInfo(keyFolder))
            .CreateProtector("PelveRio.ReportingEngineSettings");
    }

    public Task<string> EncryptAsync(string plainText, CancellationToken ct = default) =>
        Task.FromResult(_protector.Protect(plainText));

    public Task<string> DecryptAsync(string cipherText, CancellationToken ct = default) =>
        Task.FromResult(_protector.Unprotect(cipherText));
}
