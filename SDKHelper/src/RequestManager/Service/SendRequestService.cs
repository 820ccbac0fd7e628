/*
 * Sends typed requests through the engine's request manager to another plug-in and turns the
 * reply, or its failure, into a result. Each public method picks a request type, how to pull the
 * result out of the response, and what to return when the target is unreachable, cancelled or
 * timed out. SendRequestAsync races the request against the caller's cancellation token, and
 * HandleRequestException sorts any other failure by its inner exception. A failure it cannot sort
 * is logged and thrown on to the caller.
 */
namespace SDKHelper.RequestManager.Service
{
    using Telvonex.LoggerRegistryConfig;
    using global::SDKHelper.Properties;
    using global::SDKHelper.RequestManager;
    using global::SDKHelper.RequestManager.Credential;
    using global::SDKHelper.RequestManager.ServerInfo;
    using Genetec.Sdk;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Handles sending requests to the Telvonex Configuration Service Plugin
    /// </summary>
    public class SendRequestService : ISendRequestService
    {
        /// <summary>
        /// Compared as full type names in IsTargetNotAvailableException, so neither exception type
        /// has to be referenced.
        /// </summary>
        private const string TargetNotRunningException = "Genetec.Synergis.Common.Interfaces.DatastoreProxy.Workflows.ActionRequestTargetNotRunningException";
        private const string NoRegisteredTargetException = "Genetec.Synergis.Common.Interfaces.DatastoreProxy.Workflows.NoRegisteredActionRequestTargetException";
        private readonly IEngine engine;

        public SendRequestService(IEngine engine)
        {
            this.engine = engine;
        }

        public async Task<CredentialInfo> SendCredentialRequestToServerAsync(Guid deviceGuid, Guid recipientId, System.Threading.CancellationToken cancellationToken = default)
        {
            // No timeout result is given, so cancellation, a target that is not running and a
            // timeout all yield an empty CredentialInfo.
            return await this.SendRequestAsync<CredentialRequest, CredentialResponse, CredentialInfo>(
                recipientId: recipientId,
                request: new CredentialRequest { Message = deviceGuid },
                extractResult: response => response.Reply,
                createDefaultResult: () => new CredentialInfo(),
                cancellationToken);
        }

        public async Task<ServerInfoData> SendServerInfoRequestToServerAsync(Guid recipientId, System.Threading.CancellationToken cancellationToken = default)
        {
            // Cancellation or a target that is not running yields data with AdminToolPluginRunning
            // false, while a timeout yields null, so callers can tell the two cases apart.
            return await this.SendRequestAsync<ServerInfoRequest, ServerInfoResponse, ServerInfoData>(
                recipientId: recipientId,
                request: new ServerInfoRequest(),
                extractResult: response => response.Reply,
                createDefaultResult: () => new ServerInfoData { AdminToolPluginRunning = false },
                cancellationToken,
                createTimeoutResult: () => null);
        }

        private async Task<TResult> SendRequestAsync<TRequest, TResponse, TResult>(
            Guid recipientId,
            TRequest request,
            Func<TResponse, TResult> extractResult,
            Func<TResult> createDefaultResult,
            System.Threading.CancellationToken cancellationToken,
            Func<TResult> createTimeoutResult = null)
            where TRequest : class
            where TResponse : class
        {
            try
            {
                var requestTask = this.engine.RequestManager.SendRequestAsync<TRequest, TResponse>(recipientId, request);
                // This delay never ends on its own; it completes, as cancelled, only when the
                // token is cancelled, so with the default token the wait lasts as long as the
                // request. It waits on a linked source that is cancelled once the race is decided,
                // so no delay or registration outlives the call.
                using var delayCancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                var timeoutTask = Task.Delay(System.Threading.Timeout.Infinite, delayCancellation.Token);
                var completedTask = await Task.WhenAny(requestTask, timeoutTask);
                delayCancellation.Cancel();

                // When the token wins the race, ThrowIfCancellationRequested throws an
                // OperationCanceledException, and the catch below turns it into the default
                // result.
                if (completedTask == timeoutTask)
                {
                    Log.Debug($"{typeof(TRequest).Name} cancelled");
                    cancellationToken.ThrowIfCancellationRequested();
                }

                var response = await requestTask;

                return extractResult(response);
            }
            catch (OperationCanceledException)
            {
                // A cancellation thrown by the request task itself also lands here, since
                // TaskCanceledException derives from OperationCanceledException.
                Log.Debug($"{typeof(TRequest).Name} was cancelled");
                return createDefaultResult();
            }
            catch (Exception ex)
            {
                return this.HandleRequestException(ex, createDefaultResult, createTimeoutResult, typeof(TRequest).Name);
            }
        }

        private TResult HandleRequestException<TResult>(
            Exception ex,
            Func<TResult> createDefaultResult,
            Func<TResult> createTimeoutResult,
            string operationName)
        {
            // Only the inner exception is examined; an exception without one, or with an inner
            // exception of another type, is logged and rethrown.
            if (ex.InnerException is not null)
            {
                if (this.IsTargetNotAvailableException(ex.InnerException))
                {
                    Log.Debug("Target plugin is not running or not available");
                    return createDefaultResult();
                }
                else if (ex.InnerException is TimeoutException)
                {
                    Log.Debug($"Request timed out: {ex.InnerException.Message}");
                    // Falls back to the default result when the caller gave no timeout result.
                    return (createTimeoutResult ?? createDefaultResult)();
                }
            }

            Log.Debug($"{operationName} failed: {ex.Message}");
            throw ex;
        }

        private bool IsTargetNotAvailableException(Exception innerException)
        {
            var exceptionType = innerException.GetType().FullName;

            return exceptionType == TargetNotRunningException || exceptionType == NoRegisteredTargetException;
        }
    }
}
