/*
 * Tests the session store and the recovery service against real folders under a per-test TestHost.
 * They cover folder naming on a name clash, the order of the list and how it handles a broken
 * file, reloading a folder that was moved, the two kinds of delete, cleanup of old temp files, and
 * which sessions recovery offers or marks interrupted. Sessions are created through
 * ISessionService, which makes the folder, the session file and the temp folder. Tests then change
 * fields in memory and save or reload, to see what actually reaches disk.
 */
using PageCaptureStudio.Core.Models;
using PageCaptureStudio.Core.Services;
using Xunit;

namespace PageCaptureStudio.Tests;

public sealed class SessionTests : IDisposable
{
    private readonly TestHost _host = new();
    private ISessionService Sessions => _host.Get<ISessionService>();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Same_name_in_the_same_second_gets_a_second_folder()
    {
        // Start early in a second so both creations fall inside it.
        while (DateTime.Now.Millisecond > 300) await Task.Delay(20);
        var a = await Sessions.CreateAsync("Book", new CaptureSettings());
        var b = await Sessions.CreateAsync("Book", new CaptureSettings());

        // The second folder is the first one's path with "_1" appended.
        Assert.Equal(a.FolderPath + "_1", b.FolderPath);
        Assert.True(File.Exists(a.SessionFilePath));
        Assert.True(File.Exists(b.SessionFilePath));
        Assert.True(Directory.Exists(b.TempPath));
    }

    [Fact]
    public async Task List_is_newest_first_and_skips_a_corrupt_session_file()
    {
        var older = await Sessions.CreateAsync("Older", new CaptureSettings());
        var newer = await Sessions.CreateAsync("Newer", new CaptureSettings());
        // The delay makes the save's time strictly later than the creation of "Newer", which moves
        // "Older" to the front of the list.
        await Task.Delay(10);
        await Sessions.SaveAsync(older); // saving makes it the newest
        // This folder's session.json is not valid JSON. The list must skip it rather than fail, so
        // only the two real sessions come back.
        var broken = Path.Combine(_host.Paths.SessionsRoot, "Broken");
        Directory.CreateDirectory(broken);
        File.WriteAllText(Path.Combine(broken, "session.json"), "{ not json");

        var list = await Sessions.ListAsync();

        Assert.Equal(new[] { older.Id, newer.Id }, list.Select(s => s.Id));
    }

    [Fact]
    public async Task A_moved_session_folder_resolves_its_pages()
    {
        var session = await Sessions.CreateAsync("Moved", new CaptureSettings());
        var file = Sessions.BuildCaptureFilePath(session, 1, ImageFormat.Png);
        File.WriteAllText(file, "png");
        // Nothing sets Order here, yet the reloaded page is expected to have Order 1.
        session.Pages.Add(new CapturePage { FileName = Path.GetFileName(file) });
        await Sessions.SaveAsync(session);
        var moved = Path.Combine(_host.Root, "elsewhere", "Renamed");
        Directory.CreateDirectory(Path.GetDirectoryName(moved)!);
        // The folder moves to a new parent under a new name. The loaded session must take its
        // FolderPath, and with it CapturesPath, from where it was loaded, not from what was saved.
        Directory.Move(session.FolderPath, moved);

        var loaded = await Sessions.LoadAsync(moved);

        Assert.NotNull(loaded);
        Assert.Equal(moved, loaded.FolderPath);
        Assert.Equal(1, loaded.Pages[0].Order);
        Assert.True(File.Exists(Path.Combine(loaded.CapturesPath, loaded.Pages[0].FileName)));
    }

    [Fact]
    public async Task Delete_removes_the_folder_or_only_the_metadata()
    {
        var whole = await Sessions.CreateAsync("Whole", new CaptureSettings());
        var metaOnly = await Sessions.CreateAsync("Meta", new CaptureSettings());
        // A capture file in the "Meta" session shows that deleteFiles: false removes only the
        // session file and leaves the captures in place. With both session files gone, the list is
        // empty.
        var kept = Sessions.BuildCaptureFilePath(metaOnly, 1, ImageFormat.Jpeg);
        File.WriteAllText(kept, "jpg");

        await Sessions.DeleteAsync(whole, deleteFiles: true);
        await Sessions.DeleteAsync(metaOnly, deleteFiles: false);

        Assert.False(Directory.Exists(whole.FolderPath));
        Assert.False(File.Exists(metaOnly.SessionFilePath));
        Assert.True(File.Exists(kept));
        Assert.Empty(await Sessions.ListAsync());
    }

    [Fact]
    public async Task Temp_cleanup_removes_old_files_and_keeps_new_ones()
    {
        var session = await Sessions.CreateAsync("Temp", new CaptureSettings());
        var old = Path.Combine(session.TempPath, "old.tmp");
        var fresh = Path.Combine(session.TempPath, "fresh.tmp");
        File.WriteAllText(old, "x");
        File.WriteAllText(fresh, "x");
        // Backdated 10 days against a 7-day limit, while the other file keeps its current time, so
        // exactly one file is removed and counted.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-10));

        var removed = await _host.Get<IStorageService>().CleanupAbandonedTempAsync(TimeSpan.FromDays(7));

        Assert.Equal(1, removed);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
    }

    [Fact]
    public async Task Recovery_offers_unfinished_sessions_and_empty_ones_with_pages()
    {
        // Each session is saved after its status and pages are set, so recovery finds them on
        // disk.
        async Task Add(string name, SessionStatus status, int pages)
        {
            var s = await Sessions.CreateAsync(name, new CaptureSettings());
            s.Status = status;
            for (int i = 0; i < pages; i++) s.Pages.Add(new CapturePage { FileName = $"p{i}.png" });
            await Sessions.SaveAsync(s);
        }
        await Add("Interrupted", SessionStatus.Interrupted, 1);
        await Add("Active", SessionStatus.Active, 0);
        await Add("Paused", SessionStatus.Paused, 2);
        await Add("EmptyWithPage", SessionStatus.Empty, 1);
        await Add("Empty", SessionStatus.Empty, 0);
        await Add("Captured", SessionStatus.Captured, 3);
        await Add("Exported", SessionStatus.Exported, 3);

        var found = await _host.Get<IRecoveryService>().FindRecoverableSessionsAsync();

        // Interrupted, Active and Paused are offered whatever their page count (Active has none).
        // Empty is offered only with at least one page, and Captured and Exported never. Order()
        // sorts the names so the result does not depend on recovery's own ordering.
        Assert.Equal(new[] { "Active", "EmptyWithPage", "Interrupted", "Paused" }, found.Select(s => s.Name).Order());
    }

    [Fact]
    public async Task Marking_interrupted_changes_only_a_running_session()
    {
        var recovery = _host.Get<IRecoveryService>();
        var running = await Sessions.CreateAsync("Running", new CaptureSettings());
        // These statuses change only in memory. The reload shows that the running session was
        // written as Interrupted, while "Done" still has the Empty it was created with, so nothing
        // was written for it.
        running.Status = SessionStatus.Paused;
        var done = await Sessions.CreateAsync("Done", new CaptureSettings());
        done.Status = SessionStatus.Captured;

        await recovery.MarkInterruptedAsync(running);
        await recovery.MarkInterruptedAsync(done);

        Assert.Equal(SessionStatus.Interrupted, (await Sessions.LoadAsync(running.FolderPath))!.Status);
        Assert.Equal(SessionStatus.Empty, (await Sessions.LoadAsync(done.FolderPath))!.Status);
    }
}
