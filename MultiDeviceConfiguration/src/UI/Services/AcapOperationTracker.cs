/*
 * Measures how long camera analytics operations take and reports each one as a telemetry event
 * through Tracker.Instance.TrackEvent. AcapOperationTracker hands out one tracking object per
 * operation: loading a device, applying settings to a device, or a whole apply run across many
 * entities. Each tracking object starts its stopwatch when it is created, so the measured time
 * runs from the Start call to its Stop call. The two device trackers share CreateDeviceProperties
 * for outcome and camera details, and all three share CreateDurationMetrics for the elapsed time.
 */
using System.Diagnostics;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using MultiDeviceConfiguration.UI.Models;
using MultiDeviceConfiguration.UI.ViewModels;
using SDKHelper;
using SDKHelper.UI.EntityTree.ViewModels;

namespace MultiDeviceConfiguration.UI.Services;

internal sealed class AcapOperationTracker
{
    /// <summary>
    /// Written into telemetry properties when the model, firmware or analytics version can't be
    /// read.
    /// </summary>
    internal const string UnknownValue = "unknown";

    private readonly IEngine engine;

    public AcapOperationTracker(IEngine engine)
    {
        this.engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    public DeviceLoadTracking StartDeviceLoad(EntityItemVM entity)
    {
        return new DeviceLoadTracking(engine, entity);
    }

    public DeviceApplyTracking StartDeviceApply(EntityItemACAPVM entity)
    {
        return new DeviceApplyTracking(engine, entity);
    }

    public ApplyChangesTracking StartApplyChanges(int totalEntities)
    {
        return new ApplyChangesTracking(totalEntities);
    }

    /// <summary>
    /// Converts elapsed milliseconds to seconds rounded to one decimal, keyed by the enum name; for
    /// example 12345 ms becomes 12.3 under DurationSeconds.
    /// </summary>
    internal static Dictionary<string, double> CreateDurationMetrics(AcapDurationMetric metricName, Stopwatch stopwatch)
    {
        return new Dictionary<string, double>
        {
            [metricName.ToString()] = Math.Round(stopwatch.ElapsedMilliseconds / 1000d, 1)
        };
    }

    /// <summary>
    /// The outcome comes from failureReason alone: null gives Result Succeeded, any value gives
    /// Failed plus a FailureReason entry. Model and Firmware fall back to UnknownValue when the
    /// entity doesn't resolve to a video unit or the unit lacks the value.
    /// </summary>
    internal static Dictionary<string, string> CreateDeviceProperties(IEngine engine, Entity entity, AcapFailureReason? failureReason)
    {
        VideoUnit? videoUnit = EntityHelper.GetVideoUnitFromEntity(entity, engine);
        Dictionary<string, string> properties = new()
        {
            ["Result"] = failureReason is null ? "Succeeded" : "Failed",
            ["Model"] = videoUnit?.Model ?? UnknownValue,
            ["Firmware"] = videoUnit?.FirmwareVersion ?? UnknownValue
        };

        if (failureReason.HasValue)
        {
            properties["FailureReason"] = failureReason.Value.ToString();
        }

        return properties;
    }
}

internal sealed class DeviceLoadTracking
{
    private readonly IEngine engine;
    private readonly EntityItemVM entity;
    private readonly Stopwatch stopwatch = Stopwatch.StartNew();
    private DeviceCapabilities? capabilities;

    public DeviceLoadTracking(IEngine engine, EntityItemVM entity)
    {
        this.engine = engine;
        this.entity = entity;
    }

    /// <summary>
    /// Stays null unless SetFailure is called before Stop, and null is what makes the event report
    /// success.
    /// </summary>
    public AcapFailureReason? FailureReason { get; private set; }

    public void SetFailure(AcapFailureReason reason)
    {
        FailureReason = reason;
    }

    public void SetCapabilities(DeviceCapabilities loadedCapabilities)
    {
        capabilities = loadedCapabilities;
    }

    /// <summary>
    /// Sends one completion event; AoaInstalled and AoaRunning appear only when SetCapabilities was
    /// called, so a load that never got capabilities reports just the shared device fields.
    /// </summary>
    public void Stop()
    {
        stopwatch.Stop();

        Dictionary<string, string> properties = AcapOperationTracker.CreateDeviceProperties(engine, entity.Entity, FailureReason);
        if (capabilities is not null)
        {
            properties["AoaInstalled"] = capabilities.AOAInstalled.ToString();
            properties["AoaRunning"] = capabilities.AOARunning.ToString();
        }

        Tracker.Instance.TrackEvent(
            "ACAP Device Load Completed",
            properties,
            AcapOperationTracker.CreateDurationMetrics(AcapDurationMetric.DurationSeconds, stopwatch));
    }
}

internal sealed class DeviceApplyTracking
{
    private readonly IEngine engine;
    private readonly EntityItemACAPVM entity;
    private readonly Stopwatch stopwatch = Stopwatch.StartNew();

    public DeviceApplyTracking(IEngine engine, EntityItemACAPVM entity)
    {
        this.engine = engine;
        this.entity = entity;
    }

    public void Stop(ApplyResult result)
    {
        stopwatch.Stop();

        Dictionary<string, string> properties = AcapOperationTracker.CreateDeviceProperties(
            engine,
            entity.UnderlyingItem.Entity,
            result.FailureReason);
        // A null or empty analytics version is reported as UnknownValue rather than left blank.
        properties["AoaVersion"] = string.IsNullOrEmpty(entity.AoaVersion) ? AcapOperationTracker.UnknownValue : entity.AoaVersion;

        Tracker.Instance.TrackEvent(
            "ACAP Device Apply Completed",
            properties,
            AcapOperationTracker.CreateDurationMetrics(AcapDurationMetric.DurationSeconds, stopwatch));
    }
}

internal sealed class ApplyChangesTracking
{
    private readonly int totalEntities;
    private readonly Stopwatch stopwatch = Stopwatch.StartNew();

    public ApplyChangesTracking(int totalEntities)
    {
        this.totalEntities = totalEntities;
    }

    /// <summary>
    /// Counts outcomes from task states at the moment of the call. Example: totalEntities 10 with 4
    /// tasks, 3 completed with Succeeded true, gives Applied 4, Succeeded 3, Failed 1, Unchanged 6.
    /// </summary>
    public void Stop(IReadOnlyCollection<Task<ApplyResult>> applyTasks)
    {
        stopwatch.Stop();

        // Status is checked before Result, so Result is read only on completed tasks; faulted,
        // cancelled or still-running tasks land in Failed.
        int succeeded = applyTasks.Count(task => task.Status == TaskStatus.RanToCompletion && task.Result.Succeeded);
        Dictionary<string, double> durationMetrics = AcapOperationTracker.CreateDurationMetrics(AcapDurationMetric.TotalDurationSeconds, stopwatch);
        durationMetrics["TotalEntities"] = totalEntities;
        durationMetrics["Applied"] = applyTasks.Count;
        durationMetrics["Succeeded"] = succeeded;
        durationMetrics["Failed"] = applyTasks.Count - succeeded;
        // Entities without an apply task count as unchanged, which assumes applyTasks holds at
        // most totalEntities tasks.
        durationMetrics["Unchanged"] = totalEntities - applyTasks.Count;

        // This event carries only numeric metrics, so its property dictionary is empty.
        Tracker.Instance.TrackEvent("ACAP Apply Changes Completed", new Dictionary<string, string>(), durationMetrics);
    }
}

/// <summary>
/// Outcome of applying one device; DeviceApplyTracking reads FailureReason from it and
/// ApplyChangesTracking reads Succeeded.
/// </summary>
internal readonly struct ApplyResult
{
    public ApplyResult(bool succeeded, string? errorMessage, AcapFailureReason? failureReason)
    {
        Succeeded = succeeded;
        ErrorMessage = errorMessage;
        FailureReason = failureReason;
    }

    public bool Succeeded { get; }

    public string? ErrorMessage { get; }

    public AcapFailureReason? FailureReason { get; }

    public static ApplyResult Success()
    {
        return new ApplyResult(true, null, null);
    }

    public static ApplyResult Failure(string errorMessage, AcapFailureReason failureReason)
    {
        return new ApplyResult(false, errorMessage, failureReason);
    }
}
