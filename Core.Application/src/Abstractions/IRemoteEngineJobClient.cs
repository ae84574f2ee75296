/*
 * Contract for submitting a job to a remote engine and fetching a job by id; both calls take the
 * engine settings and return the same result type.
 */
using Core.Domain.RemoteEngine;
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface IRemoteEngineJobClient
{
    Task<RemoteEngineJobResult> SubmitJobAsync(
        RemoteEngineSettings settings,
        RemoteEngineJobSubmission submission,
        CancellationToken cancellationToken);

    Task<RemoteEngineJobResult> GetJobAsync(
        RemoteEngineSettings settings,
        string jobId,
        CancellationToken cancellationToken);
}
