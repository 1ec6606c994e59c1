namespace Gates.Desktop;

/// <summary>Asks Gates.Wednesday to bring Time Gates back after an update: Wednesday waits on this
/// event and, once the service stops for the install, restarts the desktop when it is done.</summary>
internal static class UpdateRestartWatcher
{
    private const string RequestEventName = @"Local\TempoWednesdayUpdate";

    /// <summary>Throws when Wednesday is not running (the event does not exist) or cannot be reached.</summary>
    public static void Arm()
    {
        using var request = EventWaitHandle.OpenExisting(RequestEventName);
        request.Set();
    }
}
