/*
 * Turns a snapshot's trigger flags into the object classification list for a detection scenario,
 * or builds a default list with every class and vehicle subtype. Subtypes go in the fixed order
 * car, bus, motorcycle/bicycle, truck, unknown.
 */
using SDKHelper.CgiClient.JsonParsing.Aoa.Scenario;
using MultiDeviceConfiguration.UI.ViewModels;

namespace MultiDeviceConfiguration.UI.Services;

public class ObjectClassificationBuilder
{
    public List<ApiRequestObjectClassification> BuildClassifications(EntityItemACAPSnapshot snapshot)
    {
        List<ApiRequestObjectClassification> classifications = new();

        if (snapshot.IsHumanTrigger)
        {
            classifications.Add(new ApiRequestObjectClassification("human"));
        }

        // The vehicle entry depends only on IsVehicleTrigger; with no subtype flags set it is
        // still added, with an empty subtype list. Example: vehicle, car and truck set, human
        // unset, gives one vehicle entry with car and truck.
        if (snapshot.IsVehicleTrigger)
        {
            List<ApiRequestObjectClassificationSubType> subTypes = new();
            if (snapshot.IsCarTrigger)
            {
                subTypes.Add(new ApiRequestObjectClassificationSubType("car"));
            }

            if (snapshot.IsBusTrigger)
            {
                subTypes.Add(new ApiRequestObjectClassificationSubType("bus"));
            }

            if (snapshot.IsBikeTrigger)
            {
                subTypes.Add(new ApiRequestObjectClassificationSubType("motorcycle/bicycle"));
            }

            if (snapshot.IsTruckTrigger)
            {
                subTypes.Add(new ApiRequestObjectClassificationSubType("truck"));
            }

            if (snapshot.IsOtherVehicleTrigger)
            {
                subTypes.Add(new ApiRequestObjectClassificationSubType("unknown"));
            }

            classifications.Add(new ApiRequestObjectClassification("vehicle", subTypes));
        }

        // With no flags set the list is empty.
        return classifications;
    }

    /// <summary>
    /// Human plus vehicle with all five subtypes, the same list BuildClassifications gives when
    /// every flag is set.
    /// </summary>
    public List<ApiRequestObjectClassification> BuildDefaultClassifications()
    {
        List<ApiRequestObjectClassificationSubType> vehicleSubTypes = new()
        {
            new ApiRequestObjectClassificationSubType("car"),
            new ApiRequestObjectClassificationSubType("bus"),
            new ApiRequestObjectClassificationSubType("motorcycle/bicycle"),
            new ApiRequestObjectClassificationSubType("truck"),
            new ApiRequestObjectClassificationSubType("unknown")
        };

        return new List<ApiRequestObjectClassification>
        {
            new("human"),
            new("vehicle", vehicleSubTypes)
        };
    }
}
