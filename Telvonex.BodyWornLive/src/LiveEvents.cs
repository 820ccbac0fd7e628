/*
 * Models the device notifications a live-streaming client receives. Each event derives from
 * LiveEvent and carries the originating Device and a time, and subclasses add session,
 * availability or position data. BodyWornCamera is the concrete device type defined in this file,
 * and TryDeviceAsBodyWornCamera lets callers reach wearer details without a cast. Constructors
 * check strings and the device for null but leave numbers and times unchecked. EventsOptions holds
 * optional settings and callbacks for the events feed, and all of them are null unless set.
 */
using System;

namespace Telvonex.BodyWornLive
{
    /// <summary>
    /// Base for every device that raises events. Both identifiers are required and cannot change
    /// after construction.
    /// </summary>
    public abstract class Device
    {
        public string SystemId { get; }

        public string Serial { get; }

        protected Device(string systemId, string serial)
        {
            if (systemId == null)
            {
                throw new ArgumentNullException(nameof(systemId));
            }

            if (serial == null)
            {
                throw new ArgumentNullException(nameof(serial));
            }

            SystemId = systemId;
            Serial = serial;
        }
    }

    /// <summary>
    /// Adds the wearer's identity to the device identity. The base checks run first, so a null
    /// systemId is reported before a null wearerId.
    /// </summary>
    public class BodyWornCamera : Device
    {
        /// <summary>
        /// User wearing the camera
        /// </summary>
        public string WearerId { get; }

        /// <summary>
        /// User wearing the camera
        /// </summary>
        public string WearerName { get; }

        public BodyWornCamera(
            string systemId,
            string serial,
            string wearerId,
            string wearerName)
            : base(systemId, serial)
        {
            if (wearerId == null)
            {
                throw new ArgumentNullException(nameof(wearerId));
            }

            if (wearerName == null)
            {
                throw new ArgumentNullException(nameof(wearerName));
            }

            WearerId = wearerId;
            WearerName = wearerName;
        }
    }

    /// <summary>
    /// Abstract root of the event types. The constructor is protected internal, so subclasses
    /// outside the library can still derive from it.
    /// </summary>
    public abstract class LiveEvent
    {
        /// <summary>
        /// Device the event originated from
        /// </summary>
        public Device Device { get; }

        /// <summary>
        /// Time of event
        /// </summary>
        public DateTime Time { get; }

        protected internal LiveEvent(Device device, DateTime time)
        {
            Device = device ?? throw new ArgumentNullException(nameof(device));
            // Time is stored as given, including its DateTimeKind. No conversion to UTC or local
            // time happens here.
            Time = time;
        }
    }

    /// <summary>
    /// Event extensions
    /// </summary>
    public static class LiveEventExtensions
    {
        /// <summary>
        /// Attempts to open the <see cref="LiveEvent" />'s device as a <see cref="BodyWornCamera"/>
        /// </summary>
        /// <param name="liveEvent">Event to get device as a body-worn camera from</param>
        /// <param name="bodyWornCamera">Resulting value; null if unsuccessful</param>
        /// <returns>True if <see cref="LiveEvent"/> is a <see cref="BodyWornCamera"/></returns>
        public static bool TryDeviceAsBodyWornCamera(
            this LiveEvent liveEvent,
            out BodyWornCamera bodyWornCamera)
        {
            // A null event throws instead of returning false. False is returned only when the
            // event's device is some other Device subclass.
            if (liveEvent == null)
            {
                throw new ArgumentNullException(nameof(liveEvent));
            }

            // The as cast yields null instead of throwing on a mismatch, so the out value is null
            // whenever the method returns false.
            bodyWornCamera = liveEvent.Device as BodyWornCamera;
            return bodyWornCamera != null;
        }
    }

    /// <summary>
    /// Raised when a device's stream becomes active. SessionId and TriggerType are passed through
    /// as text without parsing.
    /// </summary>
    public class StreamActiveEvent : LiveEvent
    {
        public string SessionId { get; }

        public string TriggerType { get; }

        public StreamActiveEvent(
            Device device,
            DateTime time,
            string sessionId,
            string triggerType)
            : base(device, time)
        {
            // Empty strings are accepted for both values. Only null is rejected, and the base
            // constructor has already checked device by this point.
            if (sessionId == null)
            {
                throw new ArgumentNullException(nameof(sessionId));
            }

            if (triggerType == null)
            {
                throw new ArgumentNullException(nameof(triggerType));
            }

            SessionId = sessionId;
            TriggerType = triggerType;
        }
    }

    /// <summary>
    /// Indicates stream is now available for play back
    /// </summary>
    public sealed class StreamAvailableEvent : LiveEvent
    {
        public StreamAvailableEvent(Device device, DateTime time)
            : base(device, time)
        {
        }
    }

    /// <summary>
    /// Indicates stream is no longer available for play back
    /// </summary>
    public class StreamUnavailableEvent : LiveEvent
    {
        public StreamUnavailableEvent(Device device, DateTime time)
            : base(device, time)
        {
        }
    }

    /// <summary>
    /// Indicates a change in physical location
    /// </summary>
    public class PositionEvent : LiveEvent
    {
        /// <summary>
        /// Latitude expressed in WGS84 coordinates
        /// </summary>
        public double Latitude { get; }

        /// <summary>
        /// Longitude expressed in WGS84 coordinates
        /// </summary>
        public double Longitude { get; }

        /// <summary>
        /// Estimated position horizontal error in meters
        /// </summary>
        public double Eph { get; }

        public PositionEvent(
            Device device,
            DateTime time,
            double latitude,
            double longitude,
            double eph)
            : base(device, time)
        {
            // No range checks are made, so latitude outside -90..90, longitude outside -180..180,
            // a negative Eph or NaN are all stored unchanged.
            Latitude = latitude;
            Longitude = longitude;
            Eph = eph;
        }
    }

    public class ProbeOptions
    {
    }

    public class ProbeReport
    {
    }

    /// <summary>
    /// Events subset configuration
    /// </summary>
    public sealed class EventsOptions
    {
        /// <summary>
        /// Output stream to save off the events raw JSON. Null by default.
        /// </summary>
        public System.IO.Stream DebugOutput { get; set; } = null;

        /// <summary>
        /// Gets or sets a callback to be called when the connector successfully connects to the cloud event endpoint
        /// </summary>
        public Action OnEventsConnected { get; set; } = null;

        /// <summary>
        /// Gets or sets a callback to be called when a connection to the cloud event is interrupted and the connector is
        /// attempting to reconnect
        /// </summary>
        public Action OnEventsReconnecting { get; set; } = null;
    }
}
