/*
 * Reads an app's or driver's tags and details out of a connection context of any type TContext,
 * with one method for each value, capability tag list or details object.
 */
namespace Nornenor.ZalviBex.Server
{
    public interface ITagsProvider<TContext>
    {
        string ExtractAppName(TContext context);
        string ExtractPlatform(TContext context);
        string ExtractPlatformVersion(TContext context);
        string ExtractDeviceInstanceId(TContext context);
        string ExtractAppId(TContext context);
        string ExtractDriverType(TContext context);
        string[] ExtractCapabilityTags(TContext context);
        AppDetails ExtractAppDetails(TContext context);
        DriverDetails ExtractDriverDetails(TContext context);
    }
}
