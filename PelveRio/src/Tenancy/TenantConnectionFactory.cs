/*
 * Turns one base PostgreSQL connection string into a connection string for each company by
 * swapping in that company's database name. The constructor checks the base string once, so Build
 * only has to check the database name and copies the base settings on every call.
 */
using System;
using Npgsql;

namespace PelveRio.Tenancy;

public sealed class TenantConnectionFactory
{
    private readonly string _baseConnectionString;

    public TenantConnectionFactory(string baseConnectionString)
    {
        if (string.IsNullOrWhiteSpace(baseConnectionString))
        {
            throw new ArgumentException(
                "A tenant base connection string is required.",
                nameof(baseConnectionString));
        }

        // Parsing here makes a malformed base string throw when the factory is built rather than
        // on the first job.
        _ = new NpgsqlConnectionStringBuilder(baseConnectionString);

        _baseConnectionString = baseConnectionString;
    }

    public string Build(string databaseName)
    {
        if (string.IsNullOrWhiteSpace(databaseName))
        {
            throw new ArgumentException(
                "A tenant database name is required.",
                nameof(databaseName));
        }

        // A fresh builder on each call leaves the shared base string unchanged between companies.
        var connectionStringBuilder =
            new NpgsqlConnectionStringBuilder(_baseConnectionString);

        connectionStringBuilder.Database = databaseName;
        connectionStringBuilder.Pooling = true;
        // Allows 15 seconds to connect; a command timeout of 0 puts no limit on how long a report
        // query may run.
        connectionStringBuilder.Timeout = 15;
        connectionStringBuilder.CommandTimeout = 0;

        return connectionStringBuilder.ConnectionString;
    }
}
