/*
 * Empty type with no members, usable as a response that carries no data.
 */
namespace BwSDKHelper.Config
{
    public class VoidResponse { }
}
