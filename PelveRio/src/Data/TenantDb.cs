/*
 * Reads the oldest job in the processjobs table that is QUEUED and has no completion time, ordered
 * by datetime_submitted. It only reads the job: it does not lock it or change its status, so two
 * callers can receive the same job. The connection is opened and closed by Dapper for the single
 * query.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Npgsql;
using PelveRio.Jobs;

namespace PelveRio.Data;

public sealed class TenantDb
{
    private readonly string _connectionString;

    public TenantDb(string connectionString)
    {
        _connectionString = connectionString;
    }

    private NpgsqlConnection Open()
    {
        return new NpgsqlConnection(_connectionString);
    }

    public async Task<ProcessJob?> GetNextPendingJobAsync()
    {
        await using var conn = Open();

        const string sql = @"select
    id,
    job_name as JobName,
    jparams as JParams,
    login_name as LoginName
from processjobs
where status = 'QUEUED'
  and datetime_completed is null
order by datetime_submitted
limit 1;";

        return await conn.QuerySingleOrDefaultAsync<ProcessJob?>(sql);
    }
}
