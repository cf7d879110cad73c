/*
 * Runs one backup job and reports the outcome as a BackupRun record. RunJobAsync checks the source
 * and estimates its filtered size to test free space on the target drive. It then either writes a
 * ZIP archive, optionally encrypted through EncryptionHelper, or copies files into a folder under
 * incremental, differential or mirror rules. Folder copying recurses through CopyDirectoryAsync
 * and updates the shared run counters, and mirror mode then prunes target entries missing from the
 * source. Escaping failures go into Result and ErrorMessage instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace TelraTia
{
    public static class BackupEngine
    {
        /// <summary>
        /// lastFullBackupTime matters only for "Fark Yedek". Job failures are not thrown: the
        /// returned run always has EndTime set and Result "Başarılı" or "Başarısız".
        /// </summary>
        public static async Task<BackupRun> RunJobAsync(BackupJob job, string lastFullBackupTime = "")
        {
            var run = new BackupRun
            {
                JobId = job.Id,
                JobName = job.JobName,
                StartTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };

            try
            {
                if (!Directory.Exists(job.SourcePath))
                    throw new DirectoryNotFoundException($"Kaynak klasör bulunamadı: {job.SourcePath}");

                // ── Hedef Disk Doluluk Alanı Ön Kontrolü ────────────
                long totalSourceBytes = EstimateSourceSize(job.SourcePath, job.FileFilters, job.BackupSubfolders);
                // An unreadable source gives an estimate of 0, so the check then only demands the
                // 10 MB margin.
                ValidateTargetDiskSpace(job.DestinationPath, totalSourceBytes);

                if (!Directory.Exists(job.DestinationPath))
                    Directory.CreateDirectory(job.DestinationPath);

                // Full and ZIP runs get a new name each run, such as Docs_<yyyyMMdd>_140509.
                // Incremental and mirror runs replace it below with a fixed folder named after the
                // job.
                string destFolder = Path.Combine(job.DestinationPath,
                    $"{job.JobName}_{DateTime.Now:yyyyMMdd_HHmmss}");

                // Any other text, including null, maps to Optimal.
                CompressionLevel compLevel = job.CompressionLevel switch
                {
                    "Düşük"     => CompressionLevel.Fastest,
                    "Yüksek"    => CompressionLevel.SmallestSize,
                    _           => CompressionLevel.Optimal
                };

                // The ZIP path ignores BackupType and MirrorDeleteEnabled and archives every
                // filtered file on each run.
                if (job.Compression == "ZIP Sıkıştırma")
                {
                    string zipPath = destFolder + ".zip";
                    // The archive is written under a .tmp name, so a failure while archiving
                    // leaves only that file and no partial .zip.
                    string tempZipPath = zipPath + ".tmp";
                    await Task.Run(() =>
                    {
                        using (var archive = ZipFile.Open(tempZipPath, ZipArchiveMode.Create))
                        {
                            foreach (var file in GetFilteredFiles(job.SourcePath, job.FileFilters, job.BackupSubfolders))
                            {
                                // Entry names keep the relative path: source C:\Data and file
                                // C:\Data\a\b.txt give entry a\b.txt, so subfolders survive.
                                string entryName = Path.GetRelativePath(job.SourcePath, file.FullName);
                                archive.CreateEntryFromFile(file.FullName, entryName, compLevel);
                            }
                        }

                        // Şifre koruması aktif ise .tmp dosyasını AES ile şifreleyip .zip.enc dosyasına kaydet
                        if (job.IsPasswordProtected && !string.IsNullOrWhiteSpace(job.Password))
                        {
                            // The result is named <folder>.zip.enc and the plain .tmp is removed.
                            // ErrorMessage then holds this success note rather than an error.
                            string finalZipPath = zipPath + ".enc";
                            EncryptionHelper.EncryptFile(tempZipPath, finalZipPath, job.Password);
                            File.Delete(tempZipPath);
                            run.ErrorMessage = "Şifreli yedek başarıyla oluşturuldu.";
                        }
                        else
                        {
                            // File.Move without overwrite fails on an existing file, so an archive
                            // with the same name is removed first.
                            if (File.Exists(zipPath)) File.Delete(zipPath);
                            File.Move(tempZipPath, zipPath);
                        }
                    });
                    // TotalBytes reuses the pre-check estimate and CopiedFiles comes from a second
                    // scan, so files that change in between make these counts differ from the
                    // archive.
                    run.TotalBytes = totalSourceBytes;
                    run.CopiedFiles = GetFilteredFiles(job.SourcePath, job.FileFilters, job.BackupSubfolders).Count;
                }
                else
                {
                    // Artımlı ve ayna yedek her çalıştırmada aynı klasörü günceller
                    if (job.BackupType is "Artımlı Yedek" or "Ayna Yedek" || job.MirrorDeleteEnabled)
                        destFolder = Path.Combine(job.DestinationPath, job.JobName);
                    Directory.CreateDirectory(destFolder);
                    DateTime lastFull = DateTime.MinValue;
                    if (job.BackupType == "Fark Yedek" && !string.IsNullOrEmpty(lastFullBackupTime))
                    {
                        // A failed parse leaves lastFull at MinValue, which turns off the
                        // differential skip so every filtered file is copied.
                        DateTime.TryParse(lastFullBackupTime, out lastFull);
                    }

                    await CopyDirectoryAsync(job.SourcePath, destFolder, job, run, lastFull);

                    // ── Ayna Yedek için veya Mirror Sil seçeneği işaretliyse fazlalıkları hedeften sil
                    if (job.BackupType == "Ayna Yedek" || job.MirrorDeleteEnabled)
                    {
                        // Pruning runs after copying, on the same destination folder.
                        await Task.Run(() => MirrorDeleteExtraFiles(job.SourcePath, destFolder));
                    }
                }

                run.Result = "Başarılı";
            }
            catch (Exception ex)
            {
                run.Result = "Başarısız";
                run.ErrorMessage = ex.Message;
            }
            finally
            {
                run.EndTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }

            return run;
        }

        /// <summary>
        /// Sums the same file set the backup uses. Any exception, such as access denied deep in the
        /// tree, yields 0.
        /// </summary>
        private static long EstimateSourceSize(string sourceDir, string filters, bool recurse)
        {
            try
            {
                var files = GetFilteredFiles(sourceDir, filters, recurse);
                return files.Sum(f => f.Length);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Only IOException escapes, so only the shortfall below stops the job. Other errors while
        /// resolving or querying the drive are swallowed and the check passes.
        /// </summary>
        private static void ValidateTargetDiskSpace(string targetPath, long requiredBytes)
        {
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(targetPath));
                if (string.IsNullOrEmpty(root)) return;

                var drive = new DriveInfo(root);
                if (drive.IsReady)
                {
                    // Minimum 10 MB serbest alan payı bırakarak kontrol et
                    if (drive.AvailableFreeSpace < requiredBytes + 10 * 1024 * 1024)
                    {
                        // Example: needing 500 MB with 505 MB free fails, because the threshold is
                        // 500 MB plus the 10 MB margin, which is 510 MB.
                        throw new IOException($"Yetersiz disk alanı! Gerekli: {FormatBytes(requiredBytes)}, Boş Alan: {FormatBytes(drive.AvailableFreeSpace)}");
                    }
                }
            }
            catch (IOException) { throw; }
            catch { }
        }

        /// <summary>
        /// Filters are compared with FileInfo.Extension, which includes the dot. " .TXT, .zip"
        /// matches a.txt, while "txt" without a dot matches nothing. Null, blank or "*" keeps every
        /// file, and a missing directory gives an empty list.
        /// </summary>
        private static List<FileInfo> GetFilteredFiles(string sourceDir, string? filters, bool recurse)
        {
            var files = new List<FileInfo>();
            var dirInfo = new DirectoryInfo(sourceDir);
            if (!dirInfo.Exists) return files;

            var allowedExtensions = new List<string>();
            if (!string.IsNullOrWhiteSpace(filters) && filters != "*")
            {
                allowedExtensions = filters.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                           .Select(x => x.Trim().ToLowerInvariant()).ToList();
            }

            var searchOption = recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (var f in dirInfo.GetFiles("*", searchOption))
            {
                if (allowedExtensions.Count > 0 && !allowedExtensions.Contains(f.Extension.ToLowerInvariant()))
                    continue;
                files.Add(f);
            }
            return files;
        }

        /// <summary>
        /// Copies one directory's filtered files, then recurses into its subfolders when
        /// BackupSubfolders is set, adding every count to the shared run. A per-file error only
        /// increments FailedFiles, while errors listing a directory propagate to RunJobAsync.
        /// </summary>
        private static async Task CopyDirectoryAsync(string sourceDir, string destinationDir, BackupJob job, BackupRun run, DateTime lastFullTime)
        {
            var dir = new DirectoryInfo(sourceDir);
            var subDirs = dir.GetDirectories();

            Directory.CreateDirectory(destinationDir);

            // ── Tüm dosyaları listele, ancak FileFilters (ör: .zip, .txt) eşleşenleri kopyala
            string filters = job.FileFilters ?? "";
            var extList = new List<string>();
            if (!string.IsNullOrWhiteSpace(filters) && filters != "*")
            {
                extList = filters.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                 .Select(x => x.Trim().ToLowerInvariant()).ToList();
            }

            var files = dir.GetFiles(); // Tüm dosyaları getir!
            foreach (FileInfo file in files)
            {
                // 1. Eğer filtreler aktifse ve dosya türü filtre dışındaysa atla
                if (extList.Count > 0 && !extList.Contains(file.Extension.ToLowerInvariant()))
                    continue;

                string targetFilePath = Path.Combine(destinationDir, file.Name);

                try
                {
                    // Artımlı yedek kontrolü
                    if (job.BackupType == "Artımlı Yedek" && File.Exists(targetFilePath))
                    {
                        var targetFileInfo = new FileInfo(targetFilePath);
                        // The skip needs both timestamp and size to match. File copies on Windows
                        // keep the source's last-write time, which is what lets later runs match.
                        if (file.LastWriteTime == targetFileInfo.LastWriteTime && file.Length == targetFileInfo.Length)
                        {
                            run.SkippedFiles++;
                            continue;
                        }
                    }
                    // Fark yedek kontrolü
                    else if (job.BackupType == "Fark Yedek" && lastFullTime > DateTime.MinValue)
                    {
                        // Files written at or before the first full run are skipped. Later ones
                        // are copied on every differential run, not only those changed since the
                        // previous run.
                        if (file.LastWriteTime <= lastFullTime)
                        {
                            run.SkippedFiles++;
                            continue;
                        }
                    }

                    // Existing targets are overwritten, and TotalBytes counts only the files
                    // actually copied.
                    await Task.Run(() => file.CopyTo(targetFilePath, true));
                    run.CopiedFiles++;
                    run.TotalBytes += file.Length;
                }
                catch { run.FailedFiles++; }
            }

            // Alt klasörler
            if (job.BackupSubfolders)
            {
                foreach (DirectoryInfo subDir in subDirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    await CopyDirectoryAsync(subDir.FullName, newDestinationDir, job, run, lastFullTime);
                }
            }
        }

        // ── Ayna Yedek Silme Motoru ──────────────────
        private static void MirrorDeleteExtraFiles(string sourceDir, string destinationDir)
        {
            try
            {
                // If either folder is missing there is nothing to compare. Any later exception
                // ends the whole pass silently and leaves the remaining extras in place.
                if (!Directory.Exists(destinationDir) || !Directory.Exists(sourceDir)) return;

                // 1. Hedef klasördeki dosyaları denetle, kaynakta yoksa sil
                foreach (string destFile in Directory.GetFiles(destinationDir))
                {
                    string relativePath = Path.GetRelativePath(destinationDir, destFile);
                    string sourceFile = Path.Combine(sourceDir, relativePath);
                    if (!File.Exists(sourceFile))
                    {
                        File.Delete(destFile);
                    }
                }

                // 2. Hedef klasördeki alt klasörleri denetle, kaynakta yoksa sil
                foreach (string destSubDir in Directory.GetDirectories(destinationDir))
                {
                    string relativePath = Path.GetRelativePath(destinationDir, destSubDir);
                    string sourceSubDir = Path.Combine(sourceDir, relativePath);
                    if (!Directory.Exists(sourceSubDir))
                    {
                        // A subfolder missing from the source is removed with all its contents,
                        // and one that exists is pruned recursively.
                        Directory.Delete(destSubDir, true);
                    }
                    else
                    {
                        MirrorDeleteExtraFiles(sourceSubDir, destSubDir);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses 1024-based units with one decimal in the current culture: 1536 gives 1.5 KB and
        /// 1073741824 gives 1.0 GB.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024 / 1024:0.0} GB";
            if (bytes >= 1024L * 1024) return $"{bytes / 1024.0 / 1024:0.0} MB";
            if (bytes >= 1024) return $"{bytes / 1024.0:0.0} KB";
            return $"{bytes} B";
        }
    }
}
