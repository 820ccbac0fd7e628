/*
 * Configures the usage-telemetry tracker and reports the outcome of tasks to it. Init picks one of
 * two connection strings based on the user's Windows domain, applies the usage-data setting, and
 * returns the shared TrackerFactory instance. The TrackTaskResult overloads read a task's outcome
 * at once. If the task faulted, they report its first inner exception; otherwise they run an
 * optional follow-up action and report any exception it throws.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Telvonex.ApplicationTracking;
using Telvonex.OptimizerCommon;

namespace SDKHelper.Tracking
{
  [Localizable(false)]
  public class TrackerHelper
  {
    private const string ConnectionStringDev = "InstrumentationKey=DEV_INSTRUMENTATION_KEY;IngestionEndpoint=https://northeurope-4.in.applicationinsights.azure.com/;LiveEndpoint=https://northeurope.livediagnostics.monitor.azure.com/;ApplicationId=DEV_APPLICATION_ID";
    private const string ConnectionStringProd = "InstrumentationKey=PROD_INSTRUMENTATION_KEY;IngestionEndpoint=https://northeurope-3.in.applicationinsights.azure.com/;LiveEndpoint=https://northeurope.livediagnostics.monitor.azure.com/;ApplicationId=PROD_APPLICATION_ID";

    private static IWebProxy webProxy;

    public static ITracker Init(string prefix)
    {
      TrackerConfiguration trackerConfiguration;
      // Users in the listed domains send telemetry with the development connection string, and
      // every other domain uses the production one.
      if (Environment.UserDomainName.StartsWith("TELVONEX") || Environment.UserDomainName == "VELVOVAN")
      {
        trackerConfiguration = new TrackerConfiguration(ConnectionStringDev);
      }
      else
      {
        trackerConfiguration = new TrackerConfiguration(ConnectionStringProd);
      }

      TrackerFactory.Enabled = Settings.UsageDataCollectionEnabled;

      // The system proxy is read on the first call only and reused by later calls to Init.
      if (webProxy == null)
      {
        webProxy = WebRequest.GetSystemWebProxy();
      }

      // GetCallingAssembly passes the assembly of the method that called Init, not this helper's
      // own assembly.
      TrackerFactory.Init(trackerConfiguration, prefix, Settings.GetCpuIdentification(), Assembly.GetCallingAssembly(), webProxy);

      return TrackerFactory.Instance;
    }

    public static void Configure(ITracker tracker, bool throwOnError)
    {
    }

    public static void AddGlobalProperties(ITracker tracker)
    {
    }

    public static void TrackTaskResult(ITracker tracker, Task continuationAction, string description = null, Action postAction = null)
    {
      description = description != null ? ": " + description : string.Empty;
      if (continuationAction.IsFaulted)
      {
        // Only the first inner exception of the task's AggregateException is reported.
        tracker.TrackError("Task failed" + description, continuationAction.Exception.InnerException);
      }
      else if (postAction != null)
      {
        try
        {
          postAction();
        }
        catch (Exception ex)
        {
          tracker.TrackError("Task post action failed" + description, ex);
        }
      }
    }

    public static void TrackTaskResult<T>(ITracker tracker, Task<T> continuationAction, string description = null, Action<T> postAction = null)
    {
      description = description != null ? ": " + description : string.Empty;
      if (continuationAction.IsFaulted)
      {
        tracker.TrackError("Task failed" + description, continuationAction.Exception.InnerException);
      }
      else if (postAction != null)
      {
        try
        {
          // Reading Result on a canceled task throws, and that exception is reported here as a
          // post action failure.
          postAction(continuationAction.Result);
        }
        catch (Exception ex)
        {
          tracker.TrackError("Task post action failed" + description, ex);
        }
      }
    }
  }
}
