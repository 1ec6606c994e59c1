using System.Text.Json;

namespace Gates.Desktop.Testing;

// Executes what the test server queued: each inbox request runs its steps in order, leaves their
// files and a result.json in outbox/<id>/, and then leaves the inbox.
internal sealed class UiTestMailbox(string mailbox, string sessionId)
{
    public async Task RunAsync(CancellationToken token)
    {
        var inbox = Path.Combine(mailbox, "inbox");
        while (!token.IsCancellationRequested)
        {
            try
            {
                foreach (var request in new DirectoryInfo(inbox).GetFiles("*.json").OrderBy(file => file.CreationTimeUtc))
                {
                    await ExecuteAsync(request.FullName, token);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                DesktopLog.Warning("UiTest", "The app test mailbox could not be read or written.", exception);
            }
            await Task.Delay(250, token);
        }
    }

    private async Task ExecuteAsync(string path, CancellationToken token)
    {
        var id = Path.GetFileNameWithoutExtension(path);
        var outbox = Path.Combine(mailbox, "outbox", id);
        Directory.CreateDirectory(outbox);
        var steps = new List<object>();
        string? error = null;
        try
        {
            var request = RequestParser.Parse(await File.ReadAllBytesAsync(path, token));
            if (request.Id != id || request.SessionId != sessionId)
            {
                throw new ArgumentException("This request belongs to a different app testing session.");
            }
            for (var index = 1; index <= request.Steps.Length; index++)
            {
                var step = request.Steps[index - 1];
                var files = await UiTestActions.ExecuteAsync(step, outbox, index, token);
                steps.Add(new { index, action = step.Action, files });
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            error = exception.Message;
            DesktopLog.Warning("UiTest", $"App test request {id} failed.", exception);
        }

        var result = Path.Combine(outbox, "result.tmp");
        await File.WriteAllBytesAsync(
            result,
            JsonSerializer.SerializeToUtf8Bytes(
                new { id, ok = error is null, error, failedStep = error is null ? (int?)null : steps.Count + 1, steps },
                RequestParser.Json),
            token);
        File.Move(result, Path.Combine(outbox, "result.json"), overwrite: true);
        File.Delete(path);
    }
}
