/*
 * Typed scenario kinds; None, value 0, stands for unrecognized type strings.
 */
namespace SDKHelper.CgiClient.JsonParsing.Aoa.Scenario
{
    public enum ScenarioType
    {
        None,
        CrosslineCounting,
        Occupancy,
        Motion,
        Fence
    }
}
