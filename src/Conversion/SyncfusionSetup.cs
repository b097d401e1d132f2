using System.IO;
using System.Reflection;

namespace Wheel.Conversion;

/// <summary>
/// Shared licence-key registration for every Syncfusion library this app uses,
/// so their generated files carry no trial banner.
/// </summary>
public static class SyncfusionSetup
{
    /// <summary>True once the key resource is found and registered — documents this instance produces carry no trial notice.</summary>
    public static bool HasLicenseKey { get; private set; }

    /// <summary>
    /// Registers the key and turns telemetry off, once per process.  A missing
    /// key leaves the library's own trial notice in place.
    /// </summary>
    public static void EnsureReady()
    {
        lock (Gate)
        {
            // _done is set before the work, so a failure during registration is not retried later
            // in the process.
            if (_done) return;
            _done = true;

            Syncfusion.Telemetry.Telemetry.IsTelemetryEnabled = false;
            Syncfusion.Telemetry.Telemetry.Disable();

            string? key = ReadLicenseKey();
            if (!string.IsNullOrWhiteSpace(key))
            {
                // Trim also drops surrounding spaces; a key made only of whitespace was already
                // rejected above.
                Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense(key!.Trim()); // a stray newline in the resource must not break the key
                HasLicenseKey = true;
            }
            else
                Core.Log.Write("No Syncfusion licence key built in: documents will carry a trial notice.");
        }
    }

    private static string? ReadLicenseKey()
    {
        // A missing resource returns null rather than throwing, which leads to the trial-notice
        // path.
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("syncfusion-license");
        if (stream == null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static readonly object Gate = new();
    private static bool _done;
}
