/*
 * Applies one row's snapshot to its camera in a fixed order and stops at the first failing step,
 * returning an ApplyResult that names the reason. It resolves the video unit, opens a device
 * connection, then starts or stops the Object Analytics application to match AoaEnabled. With AOA
 * off it resets the event action to "No action". Otherwise it rejects multi-sensor cameras, writes
 * the object classification and applies the chosen action. Starting the application is confirmed
 * by polling its status on a fixed retry schedule.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.LoggerRegistryConfig;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using MultiDeviceConfiguration.UI.ViewModels;
using SDKHelper;
using SDKHelper.CgiClient;
using SDKHelper.CgiClient.Network.Applications;
using SDKHelper.Services;
using MultiDeviceConfiguration.Properties;

namespace MultiDeviceConfiguration.UI.Services;

internal sealed class AcapApplyOrchestrator
{
	private readonly IAcapDeviceService acapDeviceService;
	private readonly ITelvonexEventActionService telvonexEventActionService;
	private readonly PluginCredentialCoordinator pluginCredentialCoordinator;
	private readonly IEngine engine;
	// Maximum number of status re-checks after calling ControlObjectAnalytics with Start.
	// With a 1-second delay these retries are fairly quick but these may vary depending on the camera's internal state.
	private const int ObjectAnalyticsStartMaxRetries = 10;
	// Delay between retries when waiting for OA to reach Running state
	private static readonly TimeSpan ObjectAnalyticsStartRetryDelay = TimeSpan.FromSeconds(1);

	/// <summary>
	/// All four dependencies are required; a null argument throws ArgumentNullException.
	/// </summary>
	public AcapApplyOrchestrator(
		IAcapDeviceService acapDeviceService,
		ITelvonexEventActionService telvonexEventActionService,
		PluginCredentialCoordinator pluginCredentialCoordinator,
		IEngine engine)
	{
		this.acapDeviceService = acapDeviceService ?? throw new ArgumentNullException(nameof(acapDeviceService));
		this.telvonexEventActionService = telvonexEventActionService ?? throw new ArgumentNullException(nameof(telvonexEventActionService));
		this.pluginCredentialCoordinator = pluginCredentialCoordinator ?? throw new ArgumentNullException(nameof(pluginCredentialCoordinator));
		this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
	}

	public async Task<ApplyResult> ApplySingleEntityAsync(EntityItemACAPVM entity, EntityItemACAPSnapshot currentSnapshot, CancellationToken cancellationToken)
	{
		var videoUnit = entity.UnderlyingItem.Entity.GetVideoUnitFromEntity(engine);
		if (videoUnit is null)
		{
			return ApplyResult.Failure(Resources.UnexpectedError, AcapFailureReason.VideoUnitNotFound);
		}

		var device = await acapDeviceService.CreateDeviceAsync(pluginCredentialCoordinator.CredentialService!, videoUnit, cancellationToken);
		if (device is null)
		{
			return ApplyResult.Failure(Resources.DeviceConnectionErrorMessage, AcapFailureReason.DeviceCreationFailed);
		}

		// Bring OA into the expected AOA state before configuring scenario triggers.
		if (!await EnsureDesiredAoaStateAsync(currentSnapshot, device, videoUnit, cancellationToken))
		{
			return ApplyResult.Failure(Resources.UnexpectedError, AcapFailureReason.AoaStateNotReached);
		}

		// With AOA off nothing else is configured. The action is reset to "No action" with no
		// alarm, and the snapshot's duration is passed along unchanged.
		if (!currentSnapshot.AoaEnabled)
		{
			await telvonexEventActionService.ApplyActionAsync(entity.UnderlyingItem.Entity,
			 "No action",
			 null,
			 currentSnapshot.RecordingDuration);

			return ApplyResult.Success();
		}

		if (await acapDeviceService.IsMultiSensorDeviceAsync(device, cancellationToken))
		{
			Log.Info(videoUnit.Name + " is a multi-sensor device, which is not supported.");
			return ApplyResult.Failure(Resources.MultiSensorNotSupported, AcapFailureReason.MultiSensorNotSupported);
		}

		// Object classification is written only after the OA state check above has confirmed the
		// application is running.
		if (!await acapDeviceService.ApplyObjectClassificationAsync(currentSnapshot, device, engine, videoUnit, cancellationToken))
		{
			return ApplyResult.Failure(Resources.ScenarioEventSetupFailed, AcapFailureReason.ScenarioEventSetupFailed);
		}

		await telvonexEventActionService.ApplyActionAsync(entity.UnderlyingItem.Entity,
		 currentSnapshot.SelectedActionType,
		 currentSnapshot.SelectedAlarm,
		 currentSnapshot.RecordingDuration);

		return ApplyResult.Success();
	}

	/// <summary>
	/// Returns true when the application ends up running exactly when the snapshot wants AOA on. A
	/// missing app succeeds only if AOA is off. A running app that is not wanted is stopped, and a
	/// stopped app that is wanted is started and polled. In every other case the current status is
	/// checked as it is.
	/// </summary>
	private async Task<bool> EnsureDesiredAoaStateAsync(EntityItemACAPSnapshot currentSnapshot, Device device, VideoUnit videoUnit, CancellationToken cancellationToken)
	{
		var appStatusResult = await acapDeviceService.GetObjectAnalyticsStatusAsync(device, cancellationToken);
		if (!appStatusResult.Exists)
		{
			return !currentSnapshot.AoaEnabled;
		}

		if (appStatusResult.Status == Status.Running && !currentSnapshot.AoaEnabled)
		{
			// The scenario is removed while OA still runs, before the stop. The connection is
			// re-established after the removal and again after the stop.
			await acapDeviceService.DeleteScenarioAsync(device, "GenetecEvent", cancellationToken);
			if (!await acapDeviceService.ReconnectAsync(engine, videoUnit, cancellationToken))
			{
				return false;
			}

			if (!await acapDeviceService.ControlObjectAnalyticsAsync(device, ApplicationControlAction.Stop, cancellationToken))
			{
				Tracker.Instance.TrackError("ControlObjectAnalyticsAsync returned false when attempting to stop Object Analytics.", null, null);
				return false;
			}

			// Stopping Object Analytics may terminate the device connection.
			return await acapDeviceService.ReconnectAsync(engine, videoUnit, cancellationToken);
		}

		if (appStatusResult.Status != Status.Running && currentSnapshot.AoaEnabled)
		{
			if (!await acapDeviceService.ControlObjectAnalyticsAsync(device, ApplicationControlAction.Start, cancellationToken))
			{
				Tracker.Instance.TrackError("ControlObjectAnalyticsAsync returned false when attempting to start Object Analytics.", null, null);
				return false;
			}

			appStatusResult = await WaitForObjectAnalyticsRunningAsync(device, cancellationToken);
		}

		// Compares (Status == Running) with AoaEnabled. Running with AOA on gives true, and an
		// existing but stopped app with AOA off also gives true. A missing app fails here every
		// time.
		return appStatusResult.Exists && appStatusResult.Status == Status.Running == currentSnapshot.AoaEnabled;
	}

	// Polls OA status until Running.
	private async Task<ApplicationStatusResult> WaitForObjectAnalyticsRunningAsync(
		Device device, CancellationToken cancellationToken)
	{
		// Reads the status up to ten times: the first read is immediate and each later one waits
		// one second. A start that never completes gives up after about nine seconds of delay plus
		// call time. Cancellation during a delay throws out of the method.
		for (var attempt = 0; attempt < ObjectAnalyticsStartMaxRetries; attempt++)
		{
			if (attempt > 0)
			{
				Tracker.Instance.TrackError($"Object Analytics not yet running, retrying (attempt {attempt}/{ObjectAnalyticsStartMaxRetries}).", null, null);
				await Task.Delay(ObjectAnalyticsStartRetryDelay, cancellationToken);
			}

			var status = await acapDeviceService.GetObjectAnalyticsStatusAsync(device, cancellationToken);

			if (!status.Exists)
			{
				Tracker.Instance.TrackError("Object Analytics application disappeared while waiting for it to start.", null, null);
				// An app that has vanished is returned at once rather than retried.
				return status;
			}

			if (status.Status == Status.Running)
			{
				return status;
			}
		}

		Tracker.Instance.TrackError($"Object Analytics did not reach Running state after {ObjectAnalyticsStartMaxRetries} attempts.", null, null);

		// On timeout the last status seen is discarded and NotFound is returned instead.
		return ApplicationStatusResult.NotFound;
	}
}
