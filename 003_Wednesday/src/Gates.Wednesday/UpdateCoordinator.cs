using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace Gates.Wednesday;

internal static class UpdateCoordinator {
    internal const string RequestEventName = @"Local\TempoWednesdayUpdate";

    internal static bool ShouldPrepare(bool requested, bool serviceStopping) =>
        requested && serviceStopping;

    internal static bool ServiceIsStopping() {
        try {
            using ServiceController controller = new("GatesScreenTime");
            ServiceControllerStatus status = controller.Status;
            return status is ServiceControllerStatus.StopPending or ServiceControllerStatus.Stopped;
        } catch (InvalidOperationException) {
            return false;
        } catch (Win32Exception) {
            return false;
        }
    }

    internal static ProcessStartInfo ResumeStartInfo(string directory, int desktopProcessId) {
        string script = Path.Combine(directory, "RestartAfterUpdate.ps1");
        if (!File.Exists(script)) {
            throw new FileNotFoundException("Time Gates’ update recovery helper is unavailable.", script);
        }
        return new ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe")) {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetTempPath(),
            ArgumentList = {
                "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-File", script,
                "-DesktopProcessId", desktopProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }
        };
    }

    internal static void StartResume(string directory, int desktopProcessId) {
        using Process? resume = Process.Start(ResumeStartInfo(directory, desktopProcessId));
        if (resume is null) {
            throw new InvalidOperationException("Time Gates could not prepare to restart after updating.");
        }
    }
}
