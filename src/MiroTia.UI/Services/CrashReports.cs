using Microsoft.Maui.Storage;

namespace MiroTia.UI.Services;

/// <summary>
/// The last unhandled error of a run, kept in the app-data folder by the app's exception handlers
/// and handed over once at the next start.
/// </summary>
public static class CrashReports
{
    private static string ReportPath => Path.Combine(FileSystem.AppDataDirectory, "last-crash.txt");

    /// <summary>Returns the previous run's crash text and removes it, or null when there is none.</summary>
    public static Func<string?>? Take { get; } = () =>
    {
        if (!File.Exists(ReportPath))
        {
            return null;
        }

        var report = File.ReadAllText(ReportPath);
        File.Delete(ReportPath);
        return report;
    };

    /// <summary>Leaves the error where <see cref="Take"/> finds it; never throws, the process may be going down.</summary>
    public static void Save(string source, Exception? exception)
    {
        try
        {
            // Overwrites any earlier report, so only the latest saved error is kept.
            File.WriteAllText(
                ReportPath,
                $"Torterel VPN {AppInfo.Current.VersionString} · {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} · {source}\n{exception}");
        }
        catch
        {
        }
    }
}
