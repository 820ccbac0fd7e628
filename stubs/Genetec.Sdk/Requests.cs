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
        private static readonly Dictionary<Type, Delegate> Handlers = new Dictionary<Type, Delegate>();
        private readonly IEngine engine;

        internal RequestManager(IEngine engine) => this.engine = engine;

        public void AddRequestHandler<TRequest, TResponse>(Action<TRequest, RequestCompletion<TResponse>> handler)
        {
            lock (Handlers) Handlers[typeof(TRequest)] = handler;
        }

        public void RemoveRequestHandler<TRequest, TResponse>(Action<TRequest, RequestCompletion<TResponse>> handler)
        {
            lock (Handlers)
            {
                if (Handlers.TryGetValue(typeof(TRequest), out var current) && current.Equals(handler)) Handlers.Remove(typeof(TRequest));
            }
        }

        public Task<TResponse> SendRequestAsync<TRequest, TResponse>(Guid recipient, TRequest request)
        {
            Delegate handler;
            lock (Handlers) Handlers.TryGetValue(typeof(TRequest), out handler);
            if (!(handler is Action<TRequest, RequestCompletion<TResponse>> typed))
            {
                return Task.FromException<TResponse>(new TimeoutException($"No recipient {recipient} handles {typeof(TRequest).Name}"));
            }
            var completion = new RequestCompletion<TResponse>(new RequestContext(engine.LoggedUser?.Guid ?? Guid.Empty));
            Task.Run(() => typed(request, completion));
            return completion.Task;
        }
    }
}
