/*
 * Starts backup jobs from the job store on a clock schedule, on USB insertion or on folder
 * changes, runs them through BackupEngine and reports each run to the completion callback. Start
 * launches two background loops that share one cancellation token. One polls every 10 seconds for
 * time schedules and newly inserted removable drives. The other polls every 2 seconds and fires
 * debounced folder-change triggers fed by per-job FileSystemWatchers, which UpdateWatchers must
 * reconcile whenever jobs change. After each run, LastRun and LastResult are set before the
 * callback is invoked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelraTia
{
    public class BackupScheduler
    {
        /// <summary>
        /// Replaced on every Start. Cancelling it ends both polling loops.
        /// </summary>
        private CancellationTokenSource? _cts;
        private readonly Func<TelraTiaStore> _storeProvider;
        private readonly Action<BackupRun, BackupJob> _onJobCompleted;
        
        private readonly Dictionary<int, FileSystemWatcher> _watchers = new();
        /// <summary>
        /// Maps a job id to the earliest time its folder-change run may start. Watcher event
        /// threads write it and the 2-second loop drains it, so it must be concurrent.
        /// </summary>
        private readonly ConcurrentDictionary<int, DateTime> _pendingDebounceTriggers = new();
        /// <summary>
        /// Uppercased roots such as E:\ of the removable drives seen at the last check.
        /// </summary>
        private readonly List<string> _knownUsbDrives = new();

        public BackupScheduler(Func<TelraTiaStore> storeProvider, Action<BackupRun, BackupJob> onJobCompleted)
        {
            _storeProvider = storeProvider;
            _onJobCompleted = onJobCompleted;
        }

        public void Start()
        {
            // Stops the loops of any earlier Start. Existing watchers stay and are reconciled by
            // UpdateWatchers.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // Drives already present count as known, so they trigger USB jobs only after being
            // removed and reinserted.
            InitializeUsbDrives();

            // 1. Zaman Çizelgesi ve USB Kontrol Zamanlayıcısı (Her 10 Saniyede bir)
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Due jobs run one after another inside these calls, so a long backup
                        // delays the next poll.
                        await CheckTimeSchedulesAsync();
                        await CheckUsbInsertionAsync();
                    }
                    catch { }
                    // The delay sits outside the try, so cancellation throws out of it and ends
                    // the loop. Errors inside a check are swallowed and polling continues.
                    await Task.Delay(10000, token);
                }
            }, token);

            // 2. Gerçek Zamanlı Debounce Gözlemcisi (Her 2 Saniyede bir kontrol eder)
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        await ProcessPendingRealTimeTriggersAsync();
                    }
                    catch { }
                    await Task.Delay(2000, token);
                }
            }, token);

            // İzleyicileri Kur
            UpdateWatchers();
        }

        public void Stop()
        {
            _cts?.Cancel();
            // Pending debounce triggers are not cleared here and can still fire after a later
            // Start.
            lock (_watchers)
            {
                foreach (var watcher in _watchers.Values)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                _watchers.Clear();
            }
        }

        // ── Gerçek Zamanlı Dosya İzleyicilerini Yönetme ──────────────────
        public void UpdateWatchers()
        {
            var store = _storeProvider();
            if (store == null) return;

            lock (_watchers)
            {
                // Only non-deleted "Aktif" jobs with "Klasör Değişince" get watchers. Watchers
                // whose jobs left this set are disabled and disposed below.
                var activeJobs = store.Jobs.Where(j => !j.IsDeleted && j.Status == "Aktif" && j.Schedule == "Klasör Değişince").ToList();
                var activeIds = activeJobs.Select(j => j.Id).ToHashSet();

                // Silinen / pasif yapılan işleri güvenli kaldır
                foreach (int id in _watchers.Keys.ToList().Where(id => !activeIds.Contains(id)))
                {
                    if (_watchers.TryGetValue(id, out var watcher))
                    {
                        watcher.EnableRaisingEvents = false;
                        watcher.Dispose();
                        _watchers.Remove(id);
                    }
                }

                // Yeni eklenen / aktifleşen işleri başlat
                foreach (var job in activeJobs)
                {
                    // A job that already has a watcher keeps it unchanged. A missing source folder
                    // or a watcher error leaves the job unwatched until a later call tries again.
                    if (!_watchers.ContainsKey(job.Id))
                    {
                        try
                        {
                            if (Directory.Exists(job.SourcePath))
                            {
                                var watcher = new FileSystemWatcher(job.SourcePath)
                                {
                                    IncludeSubdirectories = job.BackupSubfolders,
                                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
                                };

                                // Every event kind only pushes the job's deadline, and the event's
                                // path is not used.
                                watcher.Changed += (s, e) => QueueRealtimeTrigger(job.Id);
                                watcher.Created += (s, e) => QueueRealtimeTrigger(job.Id);
                                watcher.Deleted += (s, e) => QueueRealtimeTrigger(job.Id);
                                watcher.Renamed += (s, e) => QueueRealtimeTrigger(job.Id);

                                watcher.EnableRaisingEvents = true;
                                _watchers[job.Id] = watcher;
                            }
                        }
                        catch { /* Dosya izlenemezse yut */ }
                    }
                }
            }
        }

        /// <summary>
        /// Each event resets the deadline to now plus 6 seconds. With events at 0 s and 4 s the run
        /// becomes due at 10 s, and the 2-second loop starts it up to 2 s later.
        /// </summary>
        private void QueueRealtimeTrigger(int jobId)
        {
            // 6 saniyelik Debounce!
            // 100 dosya aynı anda değişse bile, son dosya 6 saniye boyunca değişmezse yedek tetiklenir!
            _pendingDebounceTriggers[jobId] = DateTime.Now.AddSeconds(6);
        }

        private async Task ProcessPendingRealTimeTriggersAsync()
        {
            var now = DateTime.Now;
            var readyToTrigger = new List<int>();

            foreach (var kvp in _pendingDebounceTriggers)
            {
                // Süresi geçmiş (6 sn aşmış) olanları tetikleme listesine al
                if (now >= kvp.Value)
                {
                    readyToTrigger.Add(kvp.Key);
                }
            }

            foreach (int jobId in readyToTrigger)
            {
                // The trigger is removed before the run, so an event during the backup queues
                // another run.
                if (!_pendingDebounceTriggers.TryRemove(jobId, out _)) continue;

                var store = _storeProvider();
                // The schedule is not rechecked. A job deleted or deactivated in the meantime just
                // loses its trigger.
                var job = store?.Jobs.FirstOrDefault(j => j.Id == jobId && !j.IsDeleted && j.Status == "Aktif");
                if (job != null)
                {
                    // LastFullBackupTime takes the earliest successful run by StartTime text, and
                    // the yyyy-MM-dd HH:mm:ss format makes that text order chronological.
                    var run = await BackupEngine.RunJobAsync(job, LastFullBackupTime(store!, job.Id));
                    job.LastRun = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                    job.LastResult = run.Result;
                    _onJobCompleted.Invoke(run, job);
                }
            }
        }

        // Fark yedeğin tabanı: görevin ilk başarılı çalıştırması, yani tam yedeği
        public static string LastFullBackupTime(TelraTiaStore store, int jobId) =>
            store.Runs.Where(r => r.JobId == jobId && r.Result == "Başarılı")
                      .OrderBy(r => r.StartTime).FirstOrDefault()?.StartTime ?? "";

        // ── Zaman Çizelgesi Zamanlayıcısı ───────────────────────────────
        private async Task CheckTimeSchedulesAsync()
        {
            var store = _storeProvider();
            if (store == null) return;

            var now = DateTime.Now;
            string currentTime = now.ToString("HH:mm");
            int currentDay = now.Day;
            DayOfWeek currentDayOfWeek = now.DayOfWeek;

            var jobsToRun = new List<BackupJob>();
            foreach (var job in store.Jobs.Where(x => !x.IsDeleted && x.Status == "Aktif"))
            {
                bool shouldRun = false;
                string todayStr = now.ToString("yyyy-MM-dd");

                // Non-hourly jobs are skipped once LastRun starts with today's date, which limits
                // them to one run per day.
                if (job.Schedule == "Saatlik" || !job.LastRun.StartsWith(todayStr))
                {
                    switch (job.Schedule)
                    {
                        case "Saatlik":
                            // An unparsable LastRun other than "Hiç Çalışmadı" keeps an hourly job
                            // from running.
                            if (job.LastRun == "Hiç Çalışmadı") shouldRun = true;
                            else if (DateTime.TryParse(job.LastRun, out DateTime lastRunTime) && (now - lastRunTime).TotalMinutes >= 60)
                                shouldRun = true;
                            break;
                        case "Günlük":
                            // The exact HH:mm is matched several times per minute by the 10-second
                            // poll. The same-day check above stops the repeats once LastRun is
                            // written.
                            if (currentTime == job.ScheduleTime) shouldRun = true;
                            break;
                        case "Haftalık":
                            // Weekly jobs run only on Sunday and monthly jobs only on day 1, both
                            // at ScheduleTime.
                            if (currentDayOfWeek == DayOfWeek.Sunday && currentTime == job.ScheduleTime) shouldRun = true;
                            break;
                        case "Aylık":
                            if (currentDay == 1 && currentTime == job.ScheduleTime) shouldRun = true;
                            break;
                    }

                    if (shouldRun) jobsToRun.Add(job);
                }
            }

            foreach (var job in jobsToRun)
            {
                var run = await BackupEngine.RunJobAsync(job, LastFullBackupTime(store, job.Id));
                job.LastRun = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                job.LastResult = run.Result;
                _onJobCompleted.Invoke(run, job);
            }
        }

        // ── Yeni USB Takıldığında Otomasyonu ────────────────────────────
        private void InitializeUsbDrives()
        {
            _knownUsbDrives.Clear();
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.DriveType == DriveType.Removable)
                {
                    _knownUsbDrives.Add(drive.Name.ToUpperInvariant());
                }
            }
        }

        private async Task CheckUsbInsertionAsync()
        {
            var store = _storeProvider();
            if (store == null) return;

            var currentInsertedUsb = new List<string>();
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.DriveType == DriveType.Removable)
                {
                    currentInsertedUsb.Add(drive.Name.ToUpperInvariant());
                }
            }

            // New drives are those absent at the previous check. Replacing the known list each
            // time makes a reinserted drive count as new again.
            var newlyInserted = currentInsertedUsb.Except(_knownUsbDrives).ToList();
            _knownUsbDrives.Clear();
            _knownUsbDrives.AddRange(currentInsertedUsb);

            if (newlyInserted.Count > 0)
            {
                var usbJobs = store.Jobs.Where(x => !x.IsDeleted && x.Status == "Aktif" && x.Schedule == "USB Takılınca").ToList();
                foreach (var job in usbJobs)
                {
                    // A destination of E:\Backups gives the root E:\, so the job runs only when
                    // the drive holding its destination appears.
                    string? destRoot = Path.GetPathRoot(Path.GetFullPath(job.DestinationPath))?.ToUpperInvariant();
                    if (!string.IsNullOrEmpty(destRoot) && newlyInserted.Contains(destRoot))
                    {
                        var run = await BackupEngine.RunJobAsync(job, LastFullBackupTime(store, job.Id));
                        job.LastRun = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                        job.LastResult = run.Result;
                        _onJobCompleted.Invoke(run, job);
                    }
                }
            }
        }
    }
}
