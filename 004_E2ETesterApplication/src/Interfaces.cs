/*
 * Declares the ports the application layer calls to run database queries, send HTTP requests, read
 * and replace preparation targets, and list, load and save test runs; each member is asynchronous
 * and takes the shared Core definitions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using E2ETester.Core;

namespace E2ETester.Application;

public interface IDatabaseExecutor
{
    Task<QueryResult> ExecuteAsync(QueryDefinition query, DatabaseConnectionProfile connection, CancellationToken cancellationToken);
}
public interface IHttpTransport
{
    Task<ResponseSnapshot> SendAsync(RequestDefinition request, Uri uri, IdentitySession identity, CancellationToken cancellationToken);
}
public interface IPreparationTarget
{
    Task<string> ReadAsync(PreparationPlan plan, CancellationToken token);
    Task ReplaceAsync(PreparationPlan plan, string expectedJson, string replacementJson, CancellationToken token);
}
public interface IRunHistoryStore
{
    /// <summary>
    /// Paging defaults to the first 50 summaries from offset zero.
    /// </summary>
    Task<IReadOnlyList<RunSummary>> ListAsync(int offset = 0, int limit = 50);
    Task<TestRun> LoadAsync(string id);
}
public interface IRunStore
{
    Task SaveAsync(TestRun run);
    Task<TestRun?> LoadLatestAsync();
}
