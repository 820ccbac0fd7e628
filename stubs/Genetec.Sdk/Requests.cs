// Stand-in for the host SDK (Genetec.Sdk request manager): requests between a client and a
// plug-in, delivered in-process to the handler registered for the request type, as the server
// would route them. It is not the host's SDK.
using Genetec.Sdk.Requests;

namespace Genetec.Sdk.Requests
{
    public class RequestContext
    {
        public RequestContext(Guid sourceUser) => SourceUser = sourceUser;
        public Guid SourceUser { get; }
    }

    public class RequestCompletion<TResponse>
    {
        private readonly TaskCompletionSource<TResponse> source = new TaskCompletionSource<TResponse>();

        public RequestCompletion(RequestContext context) => RequestContext = context;

        public RequestContext RequestContext { get; }
        internal Task<TResponse> Task => source.Task;
        public void SetResponse(TResponse response) => source.TrySetResult(response);
        public void SetError(Exception error) => source.TrySetException(error);
    }
}

namespace Genetec.Sdk
{
    public class RequestManager
    {
        private static readonly List<(Type Request, Delegate Handler)> Handlers = new List<(Type, Delegate)>();
        private readonly IEngine engine;

        internal RequestManager(IEngine engine) => this.engine = engine;

        public void AddRequestHandler<TRequest, TResponse>(Action<TRequest, RequestCompletion<TResponse>> handler)
        {
            lock (Handlers) Handlers.Add((typeof(TRequest), handler));
        }

        public void RemoveRequestHandler<TRequest, TResponse>(Action<TRequest, RequestCompletion<TResponse>> handler)
        {
            lock (Handlers) Handlers.RemoveAll(h => h.Request == typeof(TRequest) && h.Handler.Equals(handler));
        }

        /// <summary>
        /// Delivers the request to the handler that the recipient role's plug-in registered (a
        /// handler of no plug-in takes any recipient). With none, the request ends as the host's
        /// does when no answer comes: a failure whose inner exception is a TimeoutException.
        /// </summary>
        public Task<TResponse> SendRequestAsync<TRequest, TResponse>(Guid recipient, TRequest request)
        {
            Action<TRequest, RequestCompletion<TResponse>> typed;
            lock (Handlers)
            {
                typed = Handlers.Where(h => h.Request == typeof(TRequest) && (!(h.Handler.Target is Plugin.Plugin plugin) || plugin.PluginGuid == recipient))
                    .Select(h => h.Handler).OfType<Action<TRequest, RequestCompletion<TResponse>>>().FirstOrDefault();
            }
            if (typed == null)
            {
                return Task.FromException<TResponse>(new SdkException("The request timed out.", new TimeoutException($"No recipient {recipient} answered {typeof(TRequest).Name}")));
            }
            var completion = new RequestCompletion<TResponse>(new RequestContext(engine.LoggedUser?.Guid ?? Guid.Empty));
            Task.Run(() => typed(request, completion));
            return completion.Task;
        }
    }
}
