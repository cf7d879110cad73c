/*
 * Runs BackupEngine.RunJobAsync against a new temporary folder for each test, because xUnit builds
 * a new instance for each test and disposes it afterwards. Most tests first write a small source
 * tree under "kaynak" and then run a job that writes to "hedef". Each test then checks the run's
 * result text, the copied and skipped counts, and what is left on disk. The cases are a filtered
 * folder copy, a ZIP archive, a password-protected ZIP, a missing source folder, an incremental
 * run and a differential run.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace TelraTia.Tests;

public class BackupEngineTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Each call builds a new job with the same paths, so tests read Job().DestinationPath to get
    /// the folder without keeping the job object.
    /// </summary>
    private BackupJob Job(string compression = "Yok", string filters = "*") => new()
    {
        Id = 1,
        JobName = "Belgeler",
        SourcePath = Path.Combine(_temp.Path, "kaynak"),
        DestinationPath = Path.Combine(_temp.Path, "hedef"),
        Compression = compression,
        FileFilters = filters
    };

    /// <summary>
    /// Writes two .txt files, one of them under "alt", and one .jpg, so a ".txt" filter should keep
    /// 2 of the 3 files.
    /// </summary>
    private void MakeSource()
    {
        _temp.File("kaynak/rapor.txt");
        _temp.File("kaynak/alt/not.txt");
        _temp.File("kaynak/resim.jpg");
    }

    private static string[] EntryNames(string zipPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        // Names are changed to use forward slashes and then sorted, so the comparison does not
        // depend on the path separator or on the order of entries in the archive.
        return archive.Entries.Select(e => e.FullName.Replace('\\', '/')).OrderBy(n => n).ToArray();
    }

    [Fact]
    public async Task FolderCopyKeepsSubfoldersAndAppliesExtensionFilter()
    {
        MakeSource();

        var run = await BackupEngine.RunJobAsync(Job(filters: ".txt"));

        Assert.Equal("Başarılı", run.Result);
        Assert.Equal(2, run.CopiedFiles);
        // Assert.Single checks that exactly one backup folder was made, and its name should start
        // with the job name and an underscore.
        string backup = Assert.Single(Directory.GetDirectories(Job().DestinationPath));
        Assert.StartsWith("Belgeler_", Path.GetFileName(backup));
        Assert.True(File.Exists(Path.Combine(backup, "rapor.txt")));
        Assert.True(File.Exists(Path.Combine(backup, "alt", "not.txt")));
        Assert.False(File.Exists(Path.Combine(backup, "resim.jpg")));
    }

    [Fact]
    public async Task ZipCompressionWritesArchiveWithTheSourceEntries()
    {
        MakeSource();

        var run = await BackupEngine.RunJobAsync(Job("ZIP Sıkıştırma"));

        Assert.Equal("Başarılı", run.Result);
        // The filter is the default "*", so all 3 files count as copied, including the nested one.
        Assert.Equal(3, run.CopiedFiles);
        string zip = Assert.Single(Directory.GetFiles(Job().DestinationPath));
        Assert.EndsWith(".zip", zip);
        Assert.Equal(new[] { "alt/not.txt", "rapor.txt", "resim.jpg" }, EntryNames(zip));
    }

    [Fact]
    public async Task PasswordProtectedZipDecryptsBackToTheArchive()
    {
        MakeSource();
        var job = Job("ZIP Sıkıştırma");
        job.IsPasswordProtected = true;
        job.Password = "gizli-parola";

        var run = await BackupEngine.RunJobAsync(job);

        Assert.Equal("Başarılı", run.Result);
        string encrypted = Assert.Single(Directory.GetFiles(job.DestinationPath));
        // The protected archive ends in ".zip.enc". Decrypting it with the same password must give
        // back a readable ZIP with all three entries.
        Assert.EndsWith(".zip.enc", encrypted);
        string restored = Path.Combine(_temp.Path, "geri.zip");
        EncryptionHelper.DecryptFile(encrypted, restored, "gizli-parola");
        Assert.Equal(new[] { "alt/not.txt", "rapor.txt", "resim.jpg" }, EntryNames(restored));
    }

    [Fact]
    public async Task MissingSourceFolderFailsWithItsMessage()
    {
        // MakeSource is not called, so the source folder does not exist. The run must fail with
        // that message and must not create the destination folder.
        var run = await BackupEngine.RunJobAsync(Job());

        Assert.Equal("Başarısız", run.Result);
        Assert.Contains("Kaynak klasör bulunamadı", run.ErrorMessage);
        Assert.False(Directory.Exists(Job().DestinationPath));
    }

    [Fact]
    public async Task IncrementalBackupSkipsFilesUnchangedSinceThePreviousRun()
    {
        _temp.File("kaynak/sabit.txt");
        string changed = _temp.File("kaynak/degisen.txt");
        var job = Job();
        job.BackupType = "Artımlı Yedek";
        await BackupEngine.RunJobAsync(job);
        // Waits just over a second before rewriting, so the changed file's write time falls
        // clearly after the first run.
        await Task.Delay(1100);
        File.WriteAllText(changed, "yeni içerik");

        var run = await BackupEngine.RunJobAsync(job);

        Assert.Equal("Başarılı", run.Result);
        // On the second run only degisen.txt is copied, and sabit.txt is skipped as unchanged.
        Assert.Equal((1, 1), (run.CopiedFiles, run.SkippedFiles));
        // After two runs only one backup folder is expected, and it must hold the rewritten
        // content.
        string backup = Assert.Single(Directory.GetDirectories(job.DestinationPath));
        Assert.Equal("yeni içerik", File.ReadAllText(Path.Combine(backup, "degisen.txt")));
    }

    [Fact]
    public async Task DifferentialBackupSkipsFilesUnchangedSinceTheBaseline()
    {
        string old = _temp.File("kaynak/eski.txt");
        _temp.File("kaynak/yeni.txt");
        // eski.txt is backdated 2 days and the baseline is 1 day ago, so eski.txt is skipped and
        // the new yeni.txt is copied.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-2));
        var job = Job();
        job.BackupType = "Fark Yedek";

        var run = await BackupEngine.RunJobAsync(job, DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"));

        Assert.Equal("Başarılı", run.Result);
        Assert.Equal((1, 1), (run.CopiedFiles, run.SkippedFiles));
        string backup = Assert.Single(Directory.GetDirectories(job.DestinationPath));
        Assert.Equal(new[] { "yeni.txt" }, Directory.GetFiles(backup).Select(Path.GetFileName).ToArray());
    }
}
