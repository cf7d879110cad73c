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
    private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Dispose() => _temp.Dispose();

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

    private BackupScheduler Scheduler(TelraTiaStore store) => new(() => store, (run, job) =>
    {
        _completed.Enqueue((run, job));
        _done.TrySetResult();
    });

    [Fact]
    public async Task ActiveHourlyPlanRunsOnFirstTickAndDeletedPlanDoesNot()
    {
        var deleted = Job(1, "Saatlik");
        deleted.IsDeleted = true;
        deleted.Status = "Silindi";
        var hourly = Job(2, "Saatlik");
        var scheduler = Scheduler(new TelraTiaStore { Jobs = { deleted, hourly } });

        scheduler.Start();
        try
        {
            await _done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            scheduler.Stop();
        }

        var (run, job) = Assert.Single(_completed);
        Assert.Same(hourly, job);
        Assert.Equal("Başarılı", run.Result);
        Assert.Equal("Başarılı", hourly.LastResult);
        Assert.False(Directory.Exists(deleted.DestinationPath));
    }

    [Fact]
    public async Task FolderChangePlanRunsAfterAFileChanges()
    {
        var live = Job(1, "Klasör Değişince");
        var scheduler = Scheduler(new TelraTiaStore { Jobs = { live } });

        scheduler.Start();
        try
        {
            await Task.Delay(500);
            Assert.Empty(_completed);
            _temp.File("kaynak1/yeni.txt", "değişti");
            await _done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            scheduler.Stop();
        }

        var (run, job) = Assert.Single(_completed);
        Assert.Same(live, job);
        Assert.Equal(("Başarılı", 2), (run.Result, run.CopiedFiles));
    }
}
