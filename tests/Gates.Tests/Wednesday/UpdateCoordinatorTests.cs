using Gates.Wednesday;

namespace Gates.Tests.Wednesday;

public class UpdateCoordinatorTests {
    [Theory]
    [InlineData(true, unchecked((int)0xC0000005), 60, true)]
    [InlineData(false, unchecked((int)0xC0000005), 5, false)]
    [InlineData(true, 1, 5, false)]
    [InlineData(true, unchecked((int)0xC0000409), 61, false)]
    public void FailedAtStart_only_for_a_crash_of_a_desktop_started_here_within_the_limit(
        bool startedHere, int exitCode, int seconds, bool expected) {
        Assert.Equal(expected, DesktopProcess.FailedAtStart(startedHere, exitCode, TimeSpan.FromSeconds(seconds)));
    }

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public void ShouldPrepare_needs_the_request_and_a_stopping_service(bool requested, bool stopping, bool expected) {
        Assert.Equal(expected, UpdateCoordinator.ShouldPrepare(requested, stopping));
    }

    [Fact]
    public void ResumeStartInfo_runs_the_shipped_script_with_the_desktop_process_id() {
        string script = Path.Combine(AppContext.BaseDirectory, "RestartAfterUpdate.ps1");
        var arguments = UpdateCoordinator.ResumeStartInfo(AppContext.BaseDirectory, 4321).ArgumentList;
        Assert.Equal(["-File", script, "-DesktopProcessId", "4321"], arguments.Skip(arguments.Count - 4));
    }

    [Fact]
    public void ResumeStartInfo_refuses_without_the_script() {
        string directory = Path.Combine(AppContext.BaseDirectory, "no-such-folder");
        var missing = Assert.Throws<FileNotFoundException>(() => UpdateCoordinator.ResumeStartInfo(directory, 4321));
        Assert.Equal(Path.Combine(directory, "RestartAfterUpdate.ps1"), missing.FileName);
    }
}
