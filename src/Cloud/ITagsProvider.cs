using Nornenor.AltTester.Server;

namespace Nornenor.AltTester.Cloud
{
    /// <summary>
    /// Reads an app's or a driver's tags from the context of its connection.
    /// </summary>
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
