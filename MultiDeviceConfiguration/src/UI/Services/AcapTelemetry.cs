/*
 * Names written into the analytics operations' telemetry: why a device load or apply failed, and
 * under which name a duration is reported.
 */
namespace MultiDeviceConfiguration.UI.Services;

public enum AcapFailureReason
{
    AoaCgiError,
    AoaStateNotReached,
    Cancelled,
    ConnectionError,
    ConnectionException,
    DeviceCreationFailed,
    DeviceOffline,
    InvalidDeviceCredentials,
    InvalidOperationException,
    MultiSensorNotSupported,
    NoPermissionToConnectLicense,
    ScenarioEventNotReady,
    ScenarioEventSetupFailed,
    UnexpectedError,
    VideoUnitNotFound
}

public enum AcapDurationMetric
{
    DurationSeconds,
    TotalDurationSeconds
}
