/*
 * Async, cancellable contract for turning settings text into cipher text and back.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PelveRio.Runtime;

public interface ISettingsCrypto
{
    Task<string> EncryptAsync(string plainText, CancellationToken ct = default);
    Task<string> DecryptAsync(string cipherText, CancellationToken ct = default);
}
