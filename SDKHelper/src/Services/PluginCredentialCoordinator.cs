/*
 * Gates plugin credential use on the Accelerator server plugin. TryInitialize checks that the
 * plugin role exists and is not stopped, creates a ClientCredentialService for it once, and starts
 * a server-info fetch in the background. When that fetch ends, its result becomes a
 * PluginCredentialValidationResult and is passed to the optional callback on the UI thread. After
 * one successful fetch no further fetches start, while a failed fetch lets the next TryInitialize
 * start another. Dispose cancels a running fetch and suppresses later callbacks.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.ApplicationTracking;
using Genetec.Sdk;
using SDKHelper.Properties;
using SDKHelper.RequestManager.ServerInfo;
using SDKHelper.UI.Services;
using System.Linq;

namespace SDKHelper.Services
{
  /// <summary>
  /// Checks the Accelerator plugin role and runs a single server-info request
  /// to validate the prerequisites for plugin credentials.
  /// </summary>
  public sealed class PluginCredentialCoordinator : IDisposable
  {
    private readonly IEngine engine;
    private readonly ITracker tracker;
    private readonly Action<PluginCredentialValidationResult> onValidationCompleted;
    private readonly object serverInfoCheckLock = new object();
    private readonly CancellationTokenSource disposeCts = new CancellationTokenSource();
    private ClientCredentialService credentialService;
    private Task<ServerInfoData> serverInfoTask;
    /// <summary>
    /// Set only when a fetch completes without error before Dispose; once it is true, TryInitialize
    /// stops starting fetches.
    /// </summary>
    private volatile bool serverInfoChecked;
    private volatile bool disposed;

    public PluginCredentialCoordinator(IEngine engine, ITracker tracker, Action<PluginCredentialValidationResult> onValidationCompleted = null)
    {
      this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
      this.tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));
      this.onValidationCompleted = onValidationCompleted;
    }

    public IClientCredentialService CredentialService => credentialService;

    public Task<ServerInfoData> ServerInfoTask => serverInfoTask;

    /// <summary>
    /// Maps the server-info payload to a validation result. Returns failure with a user-facing
    /// message, or success when the Accelerator plugin is running and credentials are supported.
    /// </summary>
    public static PluginCredentialValidationResult ValidateServerInfo(ServerInfoData serverInfo)
    {
      if (serverInfo == null)
      {
        // A null payload, which FetchServerInfoAsync also sends after a failed fetch, is shown as
        // a communication error.
        return PluginCredentialValidationResult.Failure(Resources.ServerCommunicationError);
      }

      if (!serverInfo.AdminToolPluginRunning)
      {
        return PluginCredentialValidationResult.Failure(
          string.Format(Resources.TelvonexAcceleratorPluginNotRunning, Globals.TelvonexAcceleratorName));
      }

      if (!serverInfo.IsCredentialsSupported)
      {
        return PluginCredentialValidationResult.Failure(Resources.GenetecServerTooOld);
      }

      return PluginCredentialValidationResult.Success();
    }

    /// <summary>
    /// Finds the Accelerator plugin role and checks that it is installed and running.
    /// </summary>
    public bool TryGetRunningPluginId(out Guid pluginId, out PluginCredentialValidationResult validationResult)
    {
      // The first registered role for the plugin GUID is used, and Guid.Empty means none is
      // registered.
      pluginId = ServerPluginRoleId.GetServerPluginRoles(engine, Globals.TelvonexAcceleratorPluginGuid).FirstOrDefault();
      if (pluginId == Guid.Empty)
      {
        validationResult = PluginCredentialValidationResult.Failure(Resources.TelvonexAcceleratorPluginNotInstalled);
        return false;
      }

      var role = engine.GetEntity(pluginId) as Genetec.Sdk.Entities.Role;
      // A role that cannot be loaded as a Role is treated as running; only an explicit NotRunning
      // state fails.
      if (role != null && role.RunningState == State.NotRunning)
      {
        validationResult = PluginCredentialValidationResult.Failure(
          string.Format(Resources.TelvonexAcceleratorPluginNotRunning, Globals.TelvonexAcceleratorName));
        return false;
      }

      validationResult = PluginCredentialValidationResult.Success();
      return true;
    }

    public bool TryInitialize(out PluginCredentialValidationResult validationResult)
    {
      if (disposed)
      {
        // After Dispose the call is rejected with an empty message, so no user-facing reason is
        // given.
        validationResult = PluginCredentialValidationResult.Failure(string.Empty);
        return false;
      }

      if (!TryGetRunningPluginId(out Guid pluginId, out validationResult))
      {
        return false;
      }

      // This flag is checked outside the lock to skip locking once a fetch has succeeded. Inside
      // the lock, an unfinished task is kept so repeated calls share one fetch, and a finished one
      // is replaced so the fetch is retried.
      if (!serverInfoChecked)
      {
        lock (serverInfoCheckLock)
        {
          // The service keeps the plugin id from the first successful call, even if later calls
          // find a different one.
          if (credentialService == null)
          {
            credentialService = new ClientCredentialService(engine, pluginId, tracker);
          }

          if (serverInfoTask == null || serverInfoTask.IsCompleted)
          {
            serverInfoTask = FetchServerInfoAsync();
          }
        }
      }

      return true;
    }

    public void Dispose()
    {
      if (disposed)
      {
        return;
      }

      // Cancels the token passed to the running fetch; if that fetch ends with
      // OperationCanceledException, it returns null without a callback.
      disposeCts.Cancel();
      disposeCts.Dispose();
      credentialService = null;
      serverInfoTask = null;
      disposed = true;
    }

    private static void InvokeOnUiThread(Action action)
    {
      var dispatcher = System.Windows.Application.Current?.Dispatcher;
      // Without a WPF application, or when already on its UI thread, the action runs
      // synchronously; otherwise it is queued and this method returns at once.
      if (dispatcher == null || dispatcher.CheckAccess())
      {
        action();
        return;
      }

      dispatcher.BeginInvoke(action);
    }

    private async Task<ServerInfoData> FetchServerInfoAsync()
    {
      if (disposed)
      {
        return null;
      }

      ClientCredentialService service;
      lock (serverInfoCheckLock)
      {
        service = credentialService;
      }

      if (service == null)
      {
        return null;
      }

      try
      {
        var serverInfo = await service.FetchServerInfoAsync(disposeCts.Token);
        // A result that arrives after Dispose is still returned, but it neither marks the check
        // done nor raises the callback.
        if (!disposed)
        {
          serverInfoChecked = true;
          NotifyValidationCompleted(serverInfo);
        }

        return serverInfo;
      }
      catch (OperationCanceledException)
      {
        return null;
      }
      catch (Exception ex)
      {
        tracker.TrackError("Check Server Info Failed", ex);
        // Failures still notify with null, so the callback reports a communication error.
        NotifyValidationCompleted(null);
        return null;
      }
    }

    private void NotifyValidationCompleted(ServerInfoData serverInfo)
    {
      if (disposed || onValidationCompleted == null)
      {
        return;
      }

      var validationResult = ValidateServerInfo(serverInfo);
      InvokeOnUiThread(() => onValidationCompleted(validationResult));
    }
  }

  /// <summary>
  /// Result of the plugin checks made by <see cref="PluginCredentialCoordinator"/>.
  /// </summary>
  public sealed class PluginCredentialValidationResult
  {
    public PluginCredentialValidationResult(bool isValid, string errorMessage)
    {
      IsValid = isValid;
      ErrorMessage = errorMessage ?? string.Empty;
    }

    public bool IsValid { get; }

    public string ErrorMessage { get; }

    public static PluginCredentialValidationResult Success() => new PluginCredentialValidationResult(true, string.Empty);

    public static PluginCredentialValidationResult Failure(string errorMessage) =>
      new PluginCredentialValidationResult(false, errorMessage);
  }
}
