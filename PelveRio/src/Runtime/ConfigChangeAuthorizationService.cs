/*
 * Checks a username and password against the user table in the global database, then requires a
 * specific permission in the user's JSON parameters before a reporting configuration change is
 * allowed. AuthorizeAsync normalises the input, looks up the user and runs its checks in order:
 * row present with a hash, account active, password matches, permission held. The first check that
 * fails decides the message. Callers get a result record rather than an exception, except on
 * cancellation, database-unrelated errors aside.
 */
using System;
using System.Text.Json;
using BCrypt.Net;
using Dapper;
using Npgsql;
using System.Threading;
using System.Threading.Tasks;

namespace PelveRio.Runtime;

/// <summary>
/// Ok is true only on success, and AuthorizedBy then holds the username as stored in the database,
/// not as typed.
/// </summary>
public sealed record ConfigChangeAuthorizationResult(
    bool Ok,
    string Message,
    string? AuthorizedBy);

public sealed class ConfigChangeAuthorizationService
{
    /// <summary>
    /// Must appear, ignoring case, in the user's perms array.
    /// </summary>
    private const string RequiredPerm = "reporting.config.change";

    /// <summary>
    /// Dapper fills these properties by name from the aliased columns of the lookup query.
    /// </summary>
    private sealed class AppUserRow
    {
        public string Username { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public string? JParams { get; set; }
    }

    private readonly ReportingEngineOptions _options;

    public ConfigChangeAuthorizationService(ReportingEngineOptions options)
    {
        _options = options;
    }

    public async Task<ConfigChangeAuthorizationResult> AuthorizeAsync(
        string? username,
        string? password,
        CancellationToken ct = default)
    {
        // The username is trimmed but the password is not, so any surrounding spaces stay part of
        // the password.
        username = (username ?? string.Empty).Trim();
        password ??= string.Empty;

        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return new ConfigChangeAuthorizationResult(
                false,
                "Username and password are required.",
                null);
        }

        if (string.IsNullOrWhiteSpace(_options.GlobalConnectionString))
        {
            return new ConfigChangeAuthorizationResult(
                false,
                "The authorisation service is not configured.",
                null);
        }

        try
        {
            await using var conn = new NpgsqlConnection(_options.GlobalConnectionString);
            await conn.OpenAsync(ct);

            // Both sides are upper-cased, so the match ignores case. Limit 1 stops
            // QuerySingleOrDefaultAsync from throwing when two stored names differ only by case.
            const string sql = """
                select
                    username as Username,
                    password_hash as PasswordHash,
                    is_active as IsActive,
                    jparams::text as JParams
                from app_users
                where upper(username) = upper(@username)
                limit 1;
                """;

            var user = await conn.QuerySingleOrDefaultAsync<AppUserRow>(
                new CommandDefinition(sql, new { username }, cancellationToken: ct));

            // An unknown user or a row without a hash gets the same message as a wrong password.
            if (user is null || string.IsNullOrWhiteSpace(user.PasswordHash))
            {
                return new ConfigChangeAuthorizationResult(false, "Invalid username or password.", null);
            }

            if (!user.IsActive)
            {
                return new ConfigChangeAuthorizationResult(false, "This user account is inactive.", null);
            }

            if (!VerifyPassword(password, user.PasswordHash))
            {
                return new ConfigChangeAuthorizationResult(false, "Invalid username or password.", null);
            }

            if (!HasPermission(user.JParams, RequiredPerm))
            {
                return new ConfigChangeAuthorizationResult(
                    false,
                    "This user is not permitted to change reporting configuration.",
                    null);
            }

            return new ConfigChangeAuthorizationResult(true, "Authorised.", user.Username);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller; only database errors are turned into a failed
            // result below.
            throw;
        }
        catch (NpgsqlException)
        {
            // Connection and query failures become a failed result instead of an exception.
            return new ConfigChangeAuthorizationResult(
                false,
                "The authorisation service is unavailable. Check the network connection and try again.",
                null);
        }
    }

    /// <summary>
    /// Looks for a perms array in the JSON, for example {"perms":["Reporting.Config.Change"]},
    /// which matches. Empty text, or a missing or non-array perms property, gives false.
    /// </summary>
    private static bool HasPermission(string? jparamsJson, string requiredPerm)
    {
        if (string.IsNullOrWhiteSpace(jparamsJson))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(jparamsJson);
            var root = doc.RootElement;

            if (!root.TryGetProperty("perms", out var perms) ||
                perms.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            foreach (var item in perms.EnumerateArray())
            {
                if (string.Equals(item.GetString(), requiredPerm, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        catch (JsonException)
        {
            // Unparseable JSON counts as not having the permission.
            return false;
        }
    }

    /// <summary>
    /// Any exception from BCrypt, for example on a hash it cannot parse, counts as a mismatch.
    /// </summary>
    private static bool VerifyPassword(string password, string passwordHash)
    {
        try
        {
            return BCrypt.Net.BCrypt.Verify(password, passwordHash);
        }
        catch
        {
            return false;
        }
    }
}
