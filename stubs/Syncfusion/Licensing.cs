// Stand-in for Syncfusion's licensing and telemetry, which no registry serves here.
// It can check no key, so it accepts none: every document the stand-in writes carries TrialNotice.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        /// <summary>The one line every document written by the stand-in carries.</summary>
        internal const string TrialNotice = "Created with the Syncfusion stand-in, which has no licence key (trial notice).";

        /// <summary>Accepts no key: the stand-in has no way to check one.</summary>
        public static void RegisterLicense(string key) { }
    }
}

namespace Syncfusion.Telemetry
{
    /// <summary>The stand-in sends nothing; the switch is only remembered.</summary>
    public static class Telemetry
    {
        public static bool IsTelemetryEnabled { get; set; }

        public static void Disable() => IsTelemetryEnabled = false;
    }
}
