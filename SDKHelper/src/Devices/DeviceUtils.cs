/*
 * Builds the web address of a video unit from the Security Center SDK's VideoUnit, reading SDK
 * members that may or may not exist through reflection. DeviceUtils uses the public address when
 * VideoUnitPublicAddressReader can read one and otherwise the unit's IP address, then picks
 * protocol and port from the secure-connection properties if the SDK exposes them. Each reflected
 * member is looked up once, when its class is first used, and a missing member turns the lookup
 * into a fallback rather than an error.
 */
namespace SDKHelper.Devices
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Genetec.Sdk.Entities;
    using Genetec.Sdk;

    /// <summary>
    /// helper class for resolving the address and URL of a video unit
    /// </summary>
    public static class DeviceUtils
    {
        /// <summary>
        /// Null when the SDK lacks the property or gives it another type; GetVideoUnitHTTPSAddress
        /// then falls back to https on port 443.
        /// </summary>
        private static readonly PropertyInfo SecureConnectionProperty = GetVideoUnitProperty("SecureConnection", typeof(bool));
        private static readonly PropertyInfo SecureCommandPortProperty = GetVideoUnitProperty("SecureCommandPort", typeof(int));
        private const int DefaultHttpsPort = 443;

        /// <summary>
        /// Gets the correct URL for the device, using either https or http protocol and using the public address (IP address is the fallback).
        /// </summary>
        /// <param name="unit">The video unit.</param>
        public static string GetVideoUnitHTTPSAddress(this VideoUnit unit)
        {
            // A null unit, or a unit without an IP address, gives an empty string rather than an
            // exception, even if a public address exists.
            if (unit?.IPAddress == null)
            {
                return string.Empty;
            }

            var unitAddress = GetVideoUnitAddress(unit);

            // When the SDK does not expose the secure connection properties, https on port 443 is used.
            if (SecureConnectionProperty == null || SecureCommandPortProperty == null)
            {
                return string.Format("https://{0}:{1}/", unitAddress, DefaultHttpsPort);
            }

            var useHttps = (bool)SecureConnectionProperty.GetValue(unit);

            var protocol = useHttps ? "https" : "http";

            var port = useHttps
                ? (int)SecureCommandPortProperty.GetValue(unit)
                : unit.CommandPort;

            return string.Format("{0}://{1}:{2}/", protocol, unitAddress, port);
        }

        /// <summary>
        /// Gets the public address of the video unit, falling back to its IP address.
        /// </summary>
        public static string GetVideoUnitAddress(VideoUnit unit)
        {
            if (unit == null)
            {
                throw new ArgumentNullException(nameof(unit));
            }

            // The reader returns null both when its members are missing and when reading fails,
            // and either case leads to the IP address below.
            var publicAddress = VideoUnitPublicAddressReader.GetPublicAddress(unit);

            if (!string.IsNullOrWhiteSpace(publicAddress))
            {
                return publicAddress;
            }

            return unit.IPAddress;
        }

        /// <summary>
        /// Gets whether the public address is used for a video unit.
        /// </summary>
        public static bool UsesPublicAddress(VideoUnit unit)
        {
            if (unit == null)
            {
                throw new ArgumentNullException(nameof(unit));
            }

            // Case-insensitive, so a public address equal to the IP address counts as not using
            // the public address.
            return !string.Equals(
                GetVideoUnitAddress(unit),
                unit.IPAddress,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets a public readable VideoUnit property only when it exists with the expected SDK type.
        /// </summary>
        private static PropertyInfo GetVideoUnitProperty(string name, Type propertyType)
        {
            // Type and readability are both required, so the bool and int casts in
            // GetVideoUnitHTTPSAddress match the property's actual type.
            var property = typeof(VideoUnit).GetProperty(name, BindingFlags.Instance | BindingFlags.Public);

            return property != null
                && property.PropertyType == propertyType
                && property.CanRead
                    ? property
                    : null;
        }
    }

    /// <summary>
    /// Reads Genetec's private public address field.
    /// </summary>
    internal static class VideoUnitPublicAddressReader
    {
        // Reflection calls the Genetec SDK on every address lookup and can throw after SDK changes.
        // Cache the resolved members once and log diagnostics only once per process.
        private static readonly FieldInfo UnitBusinessObjectField = typeof(VideoUnit).GetField(
            "m_boUnit",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Must stay after UnitBusinessObjectField, because static initializers run in text order
        /// and GetConnectionAddressProperty reads that field.
        /// </summary>
        private static readonly PropertyInfo ConnectionAddressProperty = GetConnectionAddressProperty();

        /// <summary>
        /// Flags of 0 or 1 set through Interlocked.Exchange, so each kind of failure is tracked
        /// once per process even when threads race.
        /// </summary>
        private static int lookupFailureTracked;
        private static int readFailureTracked;

        /// <summary>
        /// Gets the publicly reachable address for a video unit.
        /// </summary>
        public static string GetPublicAddress(VideoUnit unit)
        {
            // With a member missing, every call returns null; only the first such call reports it.
            if (UnitBusinessObjectField == null || ConnectionAddressProperty == null)
            {
                if (Interlocked.Exchange(ref lookupFailureTracked, 1) == 0)
                {
                    Tracker.Instance.TrackError(
                        "Public Address Reflection Lookup Failed",
                        null,
                        "FieldFound={0}, PropertyFound={1}, SdkVersion={2}",
                        UnitBusinessObjectField != null,
                        ConnectionAddressProperty != null,
                        typeof(VideoUnit).Assembly.GetName().Version);
                }

                return null;
            }

            try
            {
                var unitBusinessObject = UnitBusinessObjectField.GetValue(unit);

                // A unit without a business object yields null, as does a ConnectionAddress value
                // that is not a string.
                return unitBusinessObject == null
                    ? null
                    : ConnectionAddressProperty.GetValue(unitBusinessObject) as string;
            }
            catch (Exception ex)
            {
                // A read failure also returns null, so callers fall back to the IP address.
                if (Interlocked.Exchange(ref readFailureTracked, 1) == 0)
                {
                    Tracker.Instance.TrackError(
                        "Read Public Address Failed",
                        ex,
                        $"VideoUnit={unit.Guid}");
                }

                return null;
            }
        }

        /// <summary>
        /// Finds the nested ConnectionAddress property without depending on an assembly-local type reference.
        /// </summary>
        private static PropertyInfo GetConnectionAddressProperty()
        {
            // Looked up on the field's declared type, so no reference to that SDK type is needed;
            // the result is null when the field itself was not found.
            var property = UnitBusinessObjectField?.FieldType.GetProperty(
                "ConnectionAddress",
                BindingFlags.Instance | BindingFlags.Public);

            return property != null
                && property.PropertyType == typeof(string)
                && property.CanRead
                    ? property
                    : null;
        }
    }
}
