/*
 * Drives BackupScheduler over an in-memory TelraTiaStore and waits for its first completion
 * callback. That callback puts the run and the job in a queue and completes _done.
 * RunUntilAJobCompletes starts the scheduler and runs an optional action. It then waits up to 30
 * seconds and stops the scheduler in every case. The tests cover an hourly plan next to a deleted
 * one, a scheduled differential plan, and a plan that runs when its folder changes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TelraTia.Tests;

public class BackupSchedulerTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly ConcurrentQueue<(BackupRun Run, BackupJob Job)> _completed = new();
    /// <summary>
    /// With RunContinuationsAsynchronously, the test code waiting on _done does not run inline on
    /// the scheduler's callback thread.
    /// </summary>
    private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Also writes kaynak{id}/belge.txt, so every source starts with one file.
    /// </summary>
    private BackupJob Job(int id, string schedule)
    {
        _temp.File($"kaynak{id}/belge.txt");
        return new BackupJob
        {
            Id = id,
            JobName = "Plan" + id,
            SourcePath = Path.Combine(_temp.Path, "kaynak" + id),
            DestinationPath = Path.Combine(_temp.Path, "hedef" + id),
            Schedule = schedule
        };
    }

    private async Task RunUntilAJobCompletes(TelraTiaStore store, Func<Task>? whileRunning = null)
    {
        var scheduler = new BackupScheduler(() => store, (run, job) =>
        {
            _completed.Enqueue((run, job));
            // TrySetResult is used because later completions may call it again, and a second
            // SetResult would throw.
            _done.TrySetResult();
        });
        scheduler.Start();
        try
        {
            if (whileRunning != null) await whileRunning();
            // WaitAsync throws a TimeoutException after 30 seconds, so a plan that never runs
            // fails the test instead of hanging it.
            await _done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            // Stop runs in the finally block, so the scheduler is stopped even after a timeout or
            // a failed assertion inside whileRunning.
            scheduler.Stop();
        }
    }

    [Fact]
    public async Task ActiveHourlyPlanRunsOnFirstTickAndDeletedPlanDoesNot()
    {
        var deleted = Job(1, "Saatlik");
        deleted.IsDeleted = true;
        deleted.Status = "Silindi";
        var hourly = Job(2, "Saatlik");

        await RunUntilAJobCompletes(new TelraTiaStore { Jobs = { deleted, hourly } });

        var (run, job) = Assert.Single(_completed);
        Assert.Same(hourly, job);
        Assert.Equal("Başarılı", run.Result);
        Assert.Equal("Başarılı", hourly.LastResult);
        // The deleted plan never ran, so its destination folder was never created.
        Assert.False(Directory.Exists(deleted.DestinationPath));
    }

    [Fact]
    public async Task ScheduledDifferentialPlanCopiesOnlyFilesChangedSinceTheFullBackup()
    {
        var job = Job(1, "Saatlik");
        job.BackupType = "Fark Yedek";
        // The source then holds belge.txt (now), orta.txt (2 days ago) and eski.txt (5 days ago).
        // Two copied and one skipped only works out if the baseline is the run from 3 days ago:
        // eski.txt is skipped while orta.txt and belge.txt are copied. The run from 1 day ago
        // would have skipped orta.txt as well.
        File.SetLastWriteTime(_temp.File("kaynak1/eski.txt"), DateTime.Now.AddDays(-5));
        File.SetLastWriteTime(_temp.File("kaynak1/orta.txt"), DateTime.Now.AddDays(-2));
        var store = new TelraTiaStore { Jobs = { job } };
        foreach (int daysAgo in new[] { 3, 1 })
            store.Runs.Add(new BackupRun { JobId = 1, Result = "Başarılı", StartTime = DateTime.Now.AddDays(-daysAgo).ToString("yyyy-MM-dd HH:mm:ss") });

        await RunUntilAJobCompletes(store);

        var (run, _) = Assert.Single(_completed);
        Assert.Equal(("Başarılı", 2, 1), (run.Result, run.CopiedFiles, run.SkippedFiles));
    }

    [Fact]
    public async Task FolderChangePlanRunsAfterAFileChanges()
    {
        var live = Job(1, "Klasör Değişince");

        await RunUntilAJobCompletes(new TelraTiaStore { Jobs = { live } }, async () =>
        {
            // After half a second nothing must have run yet, so a folder-change plan does not
            // start just because the scheduler started.
            await Task.Delay(500);
            Assert.Empty(_completed);
            _temp.File("kaynak1/yeni.txt", "değişti");
        });

        var (run, job) = Assert.Single(_completed);
        Assert.Same(live, job);
        // Two files are copied: the first belge.txt and the new yeni.txt.
        Assert.Equal(("Başarılı", 2), (run.Result, run.CopiedFiles));
    }
}
