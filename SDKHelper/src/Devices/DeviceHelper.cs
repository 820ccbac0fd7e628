/*
 * Sorts devices into kinds and decides what to show, using the Security Center engine's entities.
 * One IsTelvonexDevice overload reads a model name with a regular expression and maps its product-line
 * letters to a DeviceType; the other checks the manufacturer of an entity's video unit.
 * ShouldShowRootArea uses the entity check to decide, within a time budget, whether an area is
 * worth showing. GetTelvonexNonCameraUnits uses the model-name check to split the engine's video units
 * into speakers and other non-camera units.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Genetec.Sdk;
using Genetec.Sdk.Entities;

namespace SDKHelper.Devices
{
    public static class DeviceHelper
    {
        /// <summary>
        /// Time budget for ShouldShowRootArea; a stopwatch passed in by the caller lets several
        /// calls share it.
        /// </summary>
        private const int AreaVisibilityCheckTimeoutMs = 3000;
        /// <summary>
        /// The same group names appear in several alternatives, which .NET allows; only the
        /// alternative that matched fills them. The pattern is not anchored, so it can match
        /// anywhere in the name.
        /// </summary>
        private static readonly Regex ModelRegex = new Regex(
            "telvonex (?:x[a-z]?(?:\\d+-)?)?(?<line>[a-z]{1,2})(?<series>\\d)|" +
            "excam x[a-z]{1,2} (?<line>[a-z]{1,2})(?<series>\\d)|" +
            "telvonex(?<line>p)8221|" +
            "telvonex telvonex (?<line>[a-z])(?<series>\\d)|" +
            "(?<legacyModel>telvonex \\d+|telvonex\\d+)",
            RegexOptions.Compiled);

        public static bool IsTelvonexDevice(string modelName, out DeviceType deviceType)
        {
            deviceType = DeviceType.Generic;

            if (string.IsNullOrEmpty(modelName))
            {
                return false;
            }

            // The pattern is written in lowercase, so the name is lowercased before matching.
            var modelNameLower = modelName.ToLowerInvariant();
            var match = ModelRegex.Match(modelNameLower);

            if (match.Success)
            {
                // A legacy name has only digits after the prefix, for example "telvonex 211", and is
                // always treated as a camera.
                if (match.Groups["legacyModel"].Success)
                {
                    deviceType = DeviceType.Camera;
                }
                else
                {
                    // Examples: "telvonex p1375" gives line p, series 1, a camera; "telvonex d4100-e"
                    // gives line d, series 4, an output; "telvonex d2110" gives line d, series 2, a
                    // radar.
                    switch (match.Groups["line"].Value)
                    {
                        case "fa":
                        case "f":
                        case "m":
                        case "p":
                        case "q":
                        case "v":
                            deviceType = DeviceType.Camera;
                            break;
                        case "c":
                            deviceType = DeviceType.Speaker;
                            break;
                        case "d":
                            deviceType = match.Groups["series"].Value == "4" ? DeviceType.Output : DeviceType.Radar;
                            break;
                        case "a":
                        case "i":
                            deviceType = DeviceType.Intercom;
                            break;
                        // An unknown line letter still counts as a match, so the method returns
                        // true together with Generic.
                        default:
                            deviceType = DeviceType.Generic;
                            break;
                    }
                }
            }

            return match.Success;
        }

        public static bool IsTelvonexDevice(this IEngine engine, Entity entity)
        {
            VideoUnit videoUnit = null;

            // A camera's manufacturer is held by its unit, so the unit is fetched from the engine.
            if (entity is Camera camera)
            {
                videoUnit = engine.GetEntity(camera.Unit) as VideoUnit;
            }
            else if (entity is VideoUnit unit)
            {
                videoUnit = unit;
            }

            // Any other entity type, an unresolved unit or a missing manufacturer gives false; the
            // comparison ignores case.
            return videoUnit?.Manufacturer?.Equals("Telvonex", StringComparison.OrdinalIgnoreCase) ?? false;
        }

        public static bool ShouldShowRootArea(this IEngine engine, Entity areaEntity, Stopwatch stopwatch = null)
        {
            if (areaEntity?.HierarchicalChildren == null)
            {
                return false;
            }

            stopwatch = stopwatch ?? Stopwatch.StartNew();

            foreach (var childGuid in areaEntity.HierarchicalChildren)
            {
                // Checked before each child, so one slow GetEntity can overrun the budget; on
                // timeout the area is shown rather than hidden.
                if (stopwatch.ElapsedMilliseconds > AreaVisibilityCheckTimeoutMs)
                {
                    Tracker.Instance.TrackEvent(
                        "Area visibility check timed out",
                        new Dictionary<string, string> { { "Area", areaEntity.Name } },
                        new Dictionary<string, double>
                        {
                        { "ChildCount", areaEntity.HierarchicalChildren.Count },
                        { "ElapsedMilliseconds", stopwatch.ElapsedMilliseconds }
                        });
                    return true;
                }

                Entity childEntity = engine.GetEntity(childGuid);

                if (childEntity == null)
                {
                    continue;
                }

                // Nested areas are not searched, so the area is shown without confirming that it
                // holds an Telvonex device.
                if (childEntity.EntityType == EntityType.Area)
                {
                    Tracker.Instance.TrackEvent(
                        "Area shown without confirming Telvonex device in nested area",
                        new Dictionary<string, string>
                        {
                        { "Area", areaEntity.Name },
                        { "NestedArea", childEntity.Name }
                        },
                        new Dictionary<string, double>());
                    return true;
                }

                if (IsTelvonexDevice(engine, childEntity))
                {
                    return true;
                }
            }

            // Reached only when no child was an area or an Telvonex unit, including when the area has
            // no children.
            return false;
        }

        public static (List<Entity> Speakers, List<Entity> OtherNonCameraUnits) GetTelvonexNonCameraUnits(
            this IEngine engine,
            Entity systemRootEntity = null,
            CancellationToken ct = default)
        {
            var telvonexSpeakers = new List<Entity>();
            var otherNonCameraTelvonexUnits = new List<Entity>();

            foreach (var entity in engine.GetEntities(EntityType.VideoUnit))
            {
                // Cancellation surfaces as an OperationCanceledException from this method, not as
                // a partial result.
                ct.ThrowIfCancellationRequested();

                if (entity is not VideoUnit videoUnit)
                {
                    continue;
                }

                // With no root, or a root whose Guid is empty, every video unit is considered;
                // otherwise only units whose LogicalId equals the root's.
                if (systemRootEntity != null && systemRootEntity.Guid != Guid.Empty)
                {
                    if (videoUnit.LogicalId != systemRootEntity.LogicalId)
                    {
                        continue;
                    }
                }

                // Units whose model does not match the pattern go into neither list.
                if (IsTelvonexDevice(videoUnit.Model, out DeviceType deviceType))
                {
                    switch (deviceType)
                    {
                        case DeviceType.Speaker:
                            telvonexSpeakers.Add(entity);
                            break;
                        case DeviceType.Camera:
                        case DeviceType.Intercom:
                        case DeviceType.Radar:
                            // This continue moves the foreach to the next entity, so cameras,
                            // intercoms and radars are left out.
                            continue;
                        // Output and Generic units, including those with an unknown line letter,
                        // go to the second list.
                        default:
                            otherNonCameraTelvonexUnits.Add(entity);
                            break;
                    }
                }
            }

            // Both lists are sorted by entity name before they are returned.
            return (
                telvonexSpeakers.OrderBy(s => s.Name).ToList(),
                otherNonCameraTelvonexUnits.OrderBy(s => s.Name).ToList());
        }
    }
}
