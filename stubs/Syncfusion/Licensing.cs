// Stand-in for Syncfusion's licensing and telemetry, which no registry serves here.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string key) => throw new NotImplementedException("issue 4");
    }
}

namespace Syncfusion.Telemetry
{
    public static class Telemetry
    {
        public static bool IsTelemetryEnabled
        {
            get => throw new NotImplementedException("issue 4");
            set => throw new NotImplementedException("issue 4");
        }

        public static void Disable() => throw new NotImplementedException("issue 4");
    }
}
