/*
 * Builds the main window of a backup tool entirely in code. Sidebar buttons switch between module
 * views, and ShowModule rebuilds each view from scratch every time; all views read and write one
 * in-memory store that is saved as JSON beside the executable. Form fields are registered by key
 * in a shared dictionary that Value reads back, so a view's inputs last only until the next
 * ShowModule clears them. A license flag is set from the local license check at load and updated
 * again after an asynchronous API call. It keeps every module except License and Developer out of
 * reach, and most data-changing actions check it too. Backup runs, whether started by the
 * scheduler or by hand, all pass through LogJobCompleted, which records them, prunes old outputs
 * on disk, saves the store and redraws the views that list runs or jobs.
 */
using Microsoft.Win32;
using SafirLicenseCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace TelraTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Passed to the license library as the application identifier and also used as the caption of
    /// every message box.
    /// </summary>
    private const string AppName = "TelraTia";
    /// <summary>
    /// Sent with every API call (register, trial, activation) and shown on the license page.
    /// </summary>
    private const string AppVersion = "2.6.2";
    /// <summary>
    /// The store file sits beside the executable, so that folder must be writable for SaveStore to
    /// succeed.
    /// </summary>
    private readonly string _dataPath = Path.Combine(AppContext.BaseDirectory, "telratia.json");
    /// <summary>
    /// Indented output keeps the saved JSON readable. Case-insensitive matching lets a file whose
    /// property names differ only in letter case still load into the store.
    /// </summary>
    private readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// One client instance serves the startup sync, the manual API check, trial start and key
    /// activation.
    /// </summary>
    private readonly TelraTiaApiClient _apiClient = new();

    /// <summary>
    /// LoadStore replaces this whole object. The scheduler reads it through a lambda, so it always
    /// sees the current instance rather than this initial empty one.
    /// </summary>
    private TelraTiaStore _store = new();
    /// <summary>
    /// Holds the key of the view actually shown, after any license redirect; RefreshActiveModule
    /// reads it to decide whether a finished run needs a redraw.
    /// </summary>
    private string _currentModule = "Dashboard";
    /// <summary>
    /// Holds the selectable grid of views that list jobs or runs. ShowModule nulls it on every
    /// switch, so a selection in a view that is no longer visible cannot drive Run or Delete.
    /// </summary>
    private DataGrid? _activeGrid;
    /// <summary>
    /// Maps field keys to the current view's TextBox or ComboBox. Builders add to it, Value reads
    /// from it, and ShowModule empties it before each rebuild.
    /// </summary>
    private readonly Dictionary<string, Control> _inputs = new();
    /// <summary>
    /// The single gate consulted by ShowModule, EnsureLicensedForAction and RefreshSidebar; only
    /// SetLicenseState writes it.
    /// </summary>
    private bool _licenseUnlocked;
    /// <summary>
    /// Null until the Loaded handler runs, which is why every use goes through a null-conditional
    /// call.
    /// </summary>
    private BackupScheduler? _scheduler;

    public MainWindow()
    {
        InitializeComponent();
        // The order inside this handler matters. The store must load before the scheduler gets its
        // accessor, and the local license check must set the flag before the code decides whether
        // to start the scheduler and which view to open.
        Loaded += (_, _) =>
        {
            LoadStore();
            TxtDeviceId.Text = "ID: " + SafirLicense.GetDeviceId();
            // This first state comes only from the local license; its status text is temporary
            // until the API sync replaces it.
            SetLicenseState(SafirLicense.HasUsableLicense(AppName), "Lisans kontrol ediliyor...");
            // The lambda returns the current _store on each call, so a later reload or replacement
            // is visible to the scheduler.
            _scheduler = new BackupScheduler(() => _store, LogJobCompleted);
            if (_licenseUnlocked) _scheduler.Start();
            ShowModule(_licenseUnlocked ? "Dashboard" : "License");
            // Fire-and-forget: loading finishes without waiting. When the API answers, the flag
            // may flip, and the scheduler is stopped or started to match.
            _ = SyncDeviceWithApiAsync();
        };
        // Stops the scheduler on close if it was created; the null-conditional covers a window
        // closed before Loaded.
        Closed += (_, _) => _scheduler?.Stop();
    }

    /// <summary>
    /// Two callers reach this method: the scheduler passes it as its completion callback, and
    /// RunSelectedJobAsync calls it directly. Dispatcher.Invoke runs the body on the UI thread and
    /// blocks the caller until it finishes, so store changes and view rebuilds stay on that thread.
    /// When already on the UI thread, the body runs inline.
    /// </summary>
    private void LogJobCompleted(BackupRun run, BackupJob job)
    {
        Dispatcher.Invoke(() =>
        {
            // The run receives its Id only here, as the largest existing run Id plus one: runs
            // with Ids 3 and 9 give the new run Id 10.
            run.Id = NextId(_store.Runs);
            _store.Runs.Add(run);
            // Each run is also recorded as a security event, whose Action and Result both carry
            // the run's result text.
            _store.Events.Add(new SecurityEvent
            {
                Id = NextId(_store.Events),
                Date = DateTime.Now.ToString("yyyy-MM-dd"),
                Time = DateTime.Now.ToString("HH:mm:ss"),
                User = Environment.UserName,
                Machine = Environment.MachineName,
                Action = "Yedekleme " + run.Result,
                Result = run.Result,
                Details = $"Görev: {job.JobName}, Dosya: {run.CopiedFiles}, Boyut: {FormatBytes(run.TotalBytes)}"
            });
            // Pruning touches only files and folders on disk, not the store, and comes after the
            // run is recorded so a pruning problem cannot lose the record.
            ManageBackupRetention(job);
            SaveStore();
            // Only the job and run lists are redrawn; a form being filled in elsewhere is left
            // untouched.
            RefreshActiveModule();
        });
    }

    /// <summary>
    /// Keeps only the newest KeepLastXBackups outputs of this job in its destination folder, ranked
    /// by creation time. Folders and zip files are pruned as separate pools, so up to N of each
    /// survive. Every failure, such as a missing folder or a file in use, is swallowed so the
    /// finished run is still recorded and saved.
    /// </summary>
    private void ManageBackupRetention(BackupJob job)
    {
        try
        {
            // A limit of zero or below switches pruning off entirely.
            if (_store.Settings.KeepLastXBackups <= 0) return;

            var dir = new DirectoryInfo(job.DestinationPath);
            if (!dir.Exists) return;

            // The pattern matches the job name, an underscore, exactly eight characters, another
            // underscore and exactly six characters. With a limit of 3 and five matching folders,
            // sorting newest first and skipping 3 leaves the 2 oldest for deletion.
            var oldFolders = dir.GetDirectories(job.JobName + "_????????_??????")
                .OrderByDescending(d => d.CreationTime)
                .Skip(_store.Settings.KeepLastXBackups)
                .ToList();

            foreach (var folder in oldFolders)
            {
                // The delete is recursive, and a folder that fails to delete does not stop the
                // rest.
                try { folder.Delete(true); } catch { }
            }

            // The trailing wildcard also matches names that continue after .zip, such as a
            // .zip.enc file, so plain and encrypted archives of this job share one pool.
            var oldFiles = dir.GetFiles(job.JobName + "_????????_??????.zip*")
                .OrderByDescending(f => f.CreationTime)
                .Skip(_store.Settings.KeepLastXBackups)
                .ToList();

            foreach (var file in oldFiles)
            {
                try { file.Delete(); } catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds only the plan, report and version views, which show jobs or runs. Any other view is
    /// left as is, because ShowModule would clear _inputs and wipe whatever the user was typing.
    /// </summary>
    private void RefreshActiveModule()
    {
        if (_currentModule == "BackupPlans") ShowModule("BackupPlans");
        else if (_currentModule == "Reports") ShowModule("Reports");
        else if (_currentModule == "Versions") ShowModule("Versions");
    }

    /// <summary>
    /// Registers and verifies the device through the API, then applies the answer to the UI.
    /// </summary>
    private async Task SyncDeviceWithApiAsync()
    {
        var result = await _apiClient.RegisterAndVerifyAsync(AppVersion);
        await Dispatcher.InvokeAsync(() =>
        {
            // Replaces the device ID shown at load from the local library with the one the API
            // result reports.
            TxtDeviceId.Text = "ID: " + result.DeviceId;
            SetLicenseStateFromApiResult(result);
            // When the result leaves the app locked, the scheduler stops and the License view is
            // forced, even if the user had moved elsewhere meanwhile; otherwise the scheduler is
            // started.
            if (!_licenseUnlocked)
            {
                _scheduler?.Stop();
                ShowModule("License");
            }
            else
            {
                _scheduler?.Start();
            }
        });
    }

    /// <summary>
    /// Maps the clicked sidebar button to a module key. Any sender not listed, including
    /// BtnLicense, falls through to License.
    /// </summary>
    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        var module = sender == BtnDashboard ? "Dashboard" :
                     sender == BtnNewBackup ? "NewBackup" :
                     sender == BtnBackupPlans ? "BackupPlans" :
                     sender == BtnRestore ? "Restore" :
                     sender == BtnVersions ? "Versions" :
                     sender == BtnSync ? "Sync" :
                     sender == BtnEncryption ? "Encryption" :
                     sender == BtnReports ? "Reports" :
                     sender == BtnSettings ? "Settings" :
                     sender == BtnDeveloper ? "Developer" : "License";
        ShowModule(module);
    }

    /// <summary>
    /// Every navigation and refresh goes through this method. While locked, any request other than
    /// License or Developer is redirected to License with a notice, so the Developer page stays
    /// reachable without a license.
    /// </summary>
    private void ShowModule(string module)
    {
        if (!_licenseUnlocked && module != "License" && module != "Developer")
        {
            module = "License";
            MessageBox.Show("Programı kullanmak için lisans anahtarı girin veya 15 günlük denemeyi başlatın.", AppName);
        }

        // Records the redirected module, not the requested one.
        _currentModule = module;
        // Tag is cleared on every sidebar button and set to "Active" only on the button of the
        // module shown.
        foreach (var button in new[] { BtnDashboard, BtnNewBackup, BtnBackupPlans, BtnRestore, BtnVersions, BtnSync, BtnEncryption, BtnReports, BtnSettings, BtnDeveloper, BtnLicense })
        {
            if (button is not null) button.Tag = null;
        }

        // ButtonFor maps unknown keys to the License button.
        var active = ButtonFor(module);
        if (active is not null) active.Tag = "Active";
        TxtPageTitle.Text = TitleFor(module);
        TxtPageSubtitle.Text = SubtitleFor(module);
        // Builders register their fields into _inputs, so clearing first stops Value from reading
        // a control of a view that is no longer shown.
        _inputs.Clear();
        _activeGrid = null;
        // Unknown keys build the Dashboard, whereas ButtonFor, TitleFor and SubtitleFor treat them
        // as License.
        ViewHost.Content = module switch
        {
            "Dashboard" => BuildDashboardView(),
            "NewBackup" => BuildNewBackupView(),
            "BackupPlans" => BuildBackupPlansView(),
            "Restore" => BuildRestoreView(),
            "Versions" => BuildVersionsView(),
            "Sync" => BuildSyncView(),
            "Encryption" => BuildEncryptionView(),
            "Reports" => BuildReportsView(),
            "Settings" => BuildSettingsView(),
            "License" => BuildLicenseView(),
            "Developer" => BuildDeveloperView(),
            _ => BuildDashboardView()
        };
        RefreshSidebar();
    }

    /// <summary>
    /// Sets the gate flag and the status line. The colour is green when unlocked, amber when locked
    /// but the API answered, and red when locked with no API connection.
    /// </summary>
    private void SetLicenseState(bool unlocked, string status, bool apiConnected = false)
    {
        _licenseUnlocked = unlocked;
        TxtApiStatus.Text = unlocked ? status + " | Motor Aktif" : status + " | Kilitli";
        TxtApiStatus.Foreground = unlocked ? Brush("#10B981") : Brush(apiConnected ? "#F59E0B" : "#EF4444");
        RefreshSidebar();
    }

    /// <summary>
    /// Whether the app unlocks always comes from the local license check, never from the API's
    /// LicenseActive. The API result only shapes the text and colour, and a suffix is added when
    /// the API reports an active license that has no usable local record.
    /// </summary>
    private void SetLicenseStateFromApiResult(SafirApiPingResult result)
    {
        var localActive = SafirLicense.HasUsableLicense(AppName);
        var status = result.LicenseActive && !localActive
            ? result.Status + " | Lokal kayıt gerekli"
            : result.Status;
        SetLicenseState(localActive, status, result.Connected);
    }

    /// <summary>
    /// Guard at the top of data-changing handlers. When locked, it switches to the License view
    /// (ShowModule adds no notice of its own for that module), shows its own message and returns
    /// false so the caller stops.
    /// </summary>
    private bool EnsureLicensedForAction()
    {
        if (_licenseUnlocked) return true;

        ShowModule("License");
        MessageBox.Show("Bu işlem için lisans veya 15 günlük deneme kaydı gerekli.", AppName);
        return false;
    }

    /// <summary>
    /// Any key not listed, including "License", maps to the License button.
    /// </summary>
    private Button? ButtonFor(string module) => module switch
    {
        "Dashboard" => BtnDashboard,
        "NewBackup" => BtnNewBackup,
        "BackupPlans" => BtnBackupPlans,
        "Restore" => BtnRestore,
        "Versions" => BtnVersions,
        "Sync" => BtnSync,
        "Encryption" => BtnEncryption,
        "Reports" => BtnReports,
        "Settings" => BtnSettings,
        "Developer" => BtnDeveloper,
        _ => BtnLicense
    };

    /// <summary>
    /// Page title for each module key; unknown keys get the license title.
    /// </summary>
    private string TitleFor(string module) => module switch
    {
        "Dashboard" => "Dashboard",
        "NewBackup" => "Yeni Yedek Görevi",
        "BackupPlans" => "Yedek Planları",
        "Restore" => "Geri Yükleme Merkezi",
        "Versions" => "Sürüm Geçmişi",
        "Sync" => "Klasör Senkronizasyonu",
        "Encryption" => "Dosya Şifreleme Aracı",
        "Reports" => "Raporlama & Geçmiş",
        "Settings" => "Sistem Ayarları",
        "Developer" => "Geliştirici",
        _ => "Lisans Durumu"
    };

    /// <summary>
    /// Subtitle line under the title, keyed the same way as TitleFor.
    /// </summary>
    private string SubtitleFor(string module) => module switch
    {
        "Dashboard" => "Yedekleme durumları, korunan boyutlar ve yaklaşan yedekler",
        "NewBackup" => "Hazır klasör seçimleri veya özel yedek görevleri oluşturun",
        "BackupPlans" => "Kayıtlı yedekleme planları, zamanlamalar ve çalıştırma triggers",
        "Restore" => "Yedek arşivlerinden seçmeli dosya kurtarma ve şifre çözme",
        "Versions" => "Dosyaların tarihi yedek sürümleri ve geri alma geçmişi",
        "Sync" => "İki dizin arasında kesintisiz veya debounced klasör senkronizasyonu",
        "Encryption" => "AES-256 standardı ile hassas dosyaları şifreleme ve kurtarma",
        "Reports" => "Yedekleme çalışma raporları, başarılı/başarısız istatistikleri ve loglar",
        "Settings" => "Otomatik yedek limitleri, disk temizleme ayarları ve varsayılan hedefler",
        "Developer" => "Geliştirici bilgileri, lisans sahibi ve iletişim kanalları",
        _ => "Modül erişim yetkileri ve cihaz lisansı"
    };

    /// <summary>
    /// Two rows: four metric tiles and a table of the newest runs. The table is not stored in
    /// _activeGrid, so no selection-based action works from here.
    /// </summary>
    private UIElement BuildDashboardView()
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var metrics = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 18) };
        // Counts only plans that are not soft-deleted and whose Status text is exactly "Aktif".
        metrics.Children.Add(MetricCard("Aktif Plan", _store.Jobs.Count(x => !x.IsDeleted && x.Status == "Aktif").ToString(), "#10B981"));
        metrics.Children.Add(MetricCard("Başarılı Yedek", _store.Runs.Count(x => x.Result == "Başarılı").ToString(), "#10B981"));
        // The failure tile turns red only when at least one failed run exists, and stays grey
        // otherwise.
        metrics.Children.Add(MetricCard("Hatalı Yedek", _store.Runs.Count(x => x.Result == "Başarısız").ToString(), _store.Runs.Any(r => r.Result == "Başarısız") ? "#EF4444" : "#94A3B8"));
        // Sums TotalBytes over every recorded run, so the same data backed up five times counts
        // five times.
        var protectedBytes = _store.Runs.Sum(x => x.TotalBytes);
        metrics.Children.Add(MetricCard("Korumalı Toplam Boyut", FormatBytes(protectedBytes), "#10B981"));
        grid.Children.Add(metrics);

        // Shows the 20 highest run Ids, which are the most recently recorded ones since NextId
        // always grows.
        var table = new DataGrid 
        { 
            ItemsSource = _store.Runs.OrderByDescending(x => x.Id).Take(20).ToList(),
            AutoGenerateColumns = true,
            IsReadOnly = true,
            Style = (Style)FindResource(typeof(DataGrid))
        };
        Grid.SetRow(table, 1);
        grid.Children.Add(Card(table, 0));
        return grid;
    }

    /// <summary>
    /// Form for creating a backup job. Fields added with AddInput, AddFolderInput and AddCombo are
    /// read through Value. The two checkboxes and the password box are not in _inputs, so the save
    /// handler reads them through captured locals.
    /// </summary>
    private UIElement BuildNewBackupView()
    {
        var shell = ModuleShell();
        var panel = new WrapPanel();
        AddInput(panel, "JobName", "Görev Adı (örn: Belgelerim ZIP Yedek)", 210, "");
        AddFolderInput(panel, "SourcePath", "Kaynak Dizin", 280, "");
        // The destination starts as the default destination from settings.
        AddFolderInput(panel, "DestinationPath", "Yedek Hedef Dizin", 280, _store.Settings.DefaultDestination);
        AddCombo(panel, "BackupType", "Yedekleme Türü", 160, new[] { "Tam Yedek", "Artımlı Yedek", "Fark Yedek", "Ayna Yedek" });
        AddCombo(panel, "Compression", "Sıkıştırma", 140, new[] { "ZIP Sıkıştırma", "Yok" });
        AddCombo(panel, "CompressionLevel", "Sıkıştırma Seviyesi", 140, new[] { "Normal", "Düşük", "Yüksek" });
        AddCombo(panel, "Schedule", "Zamanlama", 150, new[] { "Manuel", "Saatlik", "Günlük", "Haftalık", "Aylık", "USB Takılınca", "Klasör Değişince" });
        // The schedule time is stored as typed; nothing here parses or checks it.
        AddInput(panel, "ScheduleTime", "Zamanlama Saati", 120, "22:00");
        AddInput(panel, "FileFilters", "Uzantı Filtresi (* hepsi)", 180, "*");
        var subChk = new CheckBox { Content = "Alt Klasörleri Yedekle", IsChecked = true, Foreground = Brush("#E2E8F0"), Margin = new Thickness(0, 0, 14, 10) };
        var encChk = new CheckBox { Content = "Yedeği AES-256 Şifrele", IsChecked = false, Foreground = Brush("#E2E8F0"), Margin = new Thickness(0, 0, 14, 10) };
        var pwdInput = new TextBox { Width = 150, Margin = new Thickness(0, 0, 14, 10), ToolTip = "Yedek Şifresi" };
        // The password box handles its own placeholder: it clears on focus but, unlike AddInput
        // fields, never restores it on blur. Saving maps a leftover placeholder to an empty
        // password.
        pwdInput.GotFocus += (_, _) => { if (pwdInput.Text == "Şifre") pwdInput.Clear(); };
        pwdInput.Text = "Şifre";

        var optionsPanel = new StackPanel { Orientation = Orientation.Horizontal, Width = 900, Margin = new Thickness(0, 8, 0, 8) };
        optionsPanel.Children.Add(subChk);
        optionsPanel.Children.Add(encChk);
        optionsPanel.Children.Add(pwdInput);
        panel.Children.Add(optionsPanel);

        var presetsLabel = new TextBlock 
        { 
            Text = "Hızlı Kaynak Seçimleri: ", 
            Foreground = Brush("#94A3B8"), 
            FontWeight = FontWeights.Bold, 
            VerticalAlignment = VerticalAlignment.Center, 
            Margin = new Thickness(0, 0, 10, 10) 
        };
        var presetsPanel = new StackPanel { Orientation = Orientation.Horizontal, Width = 900, Margin = new Thickness(0, 0, 0, 10) };
        presetsPanel.Children.Add(presetsLabel);
        // Preset buttons write into the SourcePath textbox looked up in _inputs.
        presetsPanel.Children.Add(Action("Masaüstü", (_, _) => SetSourcePreset(Environment.SpecialFolder.DesktopDirectory), "#475569"));
        presetsPanel.Children.Add(Action("Belgeler", (_, _) => SetSourcePreset(Environment.SpecialFolder.MyDocuments), "#475569"));
        presetsPanel.Children.Add(Action("Resimler", (_, _) => SetSourcePreset(Environment.SpecialFolder.MyPictures), "#475569"));
        presetsPanel.Children.Add(Action("Videolar", (_, _) => SetSourcePreset(Environment.SpecialFolder.MyVideos), "#475569"));
        presetsPanel.Children.Add(Action("İndirilenler", (_, _) =>
        {
            // Downloads is built by hand under the profile folder because
            // Environment.SpecialFolder has no Downloads member.
            var dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (_inputs.TryGetValue("SourcePath", out var ctrl) && ctrl is TextBox txt) txt.Text = dl;
        }, "#475569"));
        panel.Children.Add(presetsPanel);

        panel.Children.Add(Action("Görev Planını Kaydet", (_, _) =>
        {
            if (!EnsureLicensedForAction())
            {
                return;
            }

            // The Id is computed before validation; if validation fails, the job object is dropped
            // and nothing reaches the store.
            var job = new BackupJob
            {
                Id = NextId(_store.Jobs),
                JobName = Value("JobName"),
                SourcePath = Value("SourcePath"),
                DestinationPath = Value("DestinationPath"),
                BackupType = Value("BackupType"),
                Compression = Value("Compression"),
                CompressionLevel = Value("CompressionLevel"),
                Schedule = Value("Schedule"),
                ScheduleTime = Value("ScheduleTime"),
                FileFilters = Value("FileFilters"),
                BackupSubfolders = subChk.IsChecked == true,
                IsPasswordProtected = encChk.IsChecked == true,
                Password = pwdInput.Text == "Şifre" ? "" : pwdInput.Text,
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };

            if (string.IsNullOrWhiteSpace(job.JobName))
            {
                MessageBox.Show("Görev adı boş olamaz.", AppName);
                return;
            }
            // The source must exist now. The destination only has to be non-blank; its existence
            // is not checked here.
            if (!Directory.Exists(job.SourcePath))
            {
                MessageBox.Show("Kaynak klasör bulunamadı.", AppName);
                return;
            }
            if (string.IsNullOrWhiteSpace(job.DestinationPath))
            {
                MessageBox.Show("Hedef klasör boş olamaz.", AppName);
                return;
            }

            _store.Jobs.Add(job);
            SaveStore();
            // Called only after the job is in _store and saved, so the scheduler's store accessor
            // already includes it.
            _scheduler?.UpdateWatchers();
            MessageBox.Show("Yedekleme görevi başarıyla oluşturuldu!", AppName);
            ShowModule("BackupPlans");
        }, "#10B981"));

        shell.Children.Add(Card(panel, 0));
        return shell;
    }

    /// <summary>
    /// Fills the SourcePath textbox with a special folder's path, and does nothing when no
    /// SourcePath field is registered.
    /// </summary>
    private void SetSourcePreset(Environment.SpecialFolder folder)
    {
        var path = Environment.GetFolderPath(folder);
        if (_inputs.TryGetValue("SourcePath", out var ctrl) && ctrl is TextBox txt)
        {
            txt.Text = path;
        }
    }

    /// <summary>
    /// Action row plus a grid of non-deleted jobs. The grid becomes _activeGrid, so Run and Delete
    /// act on its selected row.
    /// </summary>
    private UIElement BuildBackupPlansView()
    {
        var shell = ModuleShell();
        var actions = new WrapPanel();
        actions.Children.Add(Action("Görevi Şimdi Çalıştır", async (_, _) => await RunSelectedJobAsync(), "#10B981"));
        actions.Children.Add(Action("Görevi Sil", (_, _) =>
        {
            if (!EnsureLicensedForAction())
            {
                return;
            }

            // With no selected job, Delete returns silently, unlike Run, which shows a message.
            if (_activeGrid?.SelectedItem is not BackupJob job)
            {
                return;
            }

            if (MessageBox.Show("'" + job.JobName + "' görevi planlardan silinecektir. Emin misiniz?",
                AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Soft delete: the job stays in the store with a flag and status, so its Id still
                // counts in NextId and is never handed out again.
                job.IsDeleted = true;
                job.Status = "Silindi";
                SaveStore();
                _scheduler?.UpdateWatchers();
                ShowModule("BackupPlans");
            }
        }, "#EF4444"));
        actions.Children.Add(Action("Planları Yenile", (_, _) => ShowModule("BackupPlans"), "#38BDF8"));

        shell.Children.Add(Card(actions, 0));
        // The grid shows a list snapshot; store changes appear only after the view is rebuilt.
        _activeGrid = DataGridFor(_store.Jobs.Where(x => !x.IsDeleted).ToList());
        Grid.SetRow(_activeGrid, 1);
        shell.Children.Add(Card(_activeGrid, 1));
        return shell;
    }

    /// <summary>
    /// Restore page: choose a backup file, preview its contents, then extract it into a new
    /// timestamped folder. One read-only text box serves as output for both actions.
    /// </summary>
    private UIElement BuildRestoreView()
    {
        var shell = ModuleShell();
        var panel = new WrapPanel();
        AddInput(panel, "RestoreSourceFile", "Yedek ZIP/Dosya", 350, "");
        panel.Children.Add(Action("Seç", (_, _) =>
        {
            // The file filter offers .zip, .enc and .zip.enc files.
            var ofd = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "Yedek Dosyaları (*.zip, *.enc)|*.zip;*.enc;*.zip.enc",
                Title = "Geri yüklenecek yedek dosyasını seçin"
            };
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK && _inputs.TryGetValue("RestoreSourceFile", out var ctrl))
            {
                if (ctrl is TextBox txt) txt.Text = ofd.FileName;
            }
        }, "#475569"));
        AddFolderInput(panel, "RestoreDestDir", "Geri Yükleme Klasörü", 320, "");
        AddInput(panel, "RestorePassword", "Şifre (Varsa)", 160, "");

        var txtPreview = ReadOnlyText("Kurtarma öncesi yedek arşivinin içeriğini listelemek için dosyayı seçip 'Yedek İçeriğini Analiz Et' butonuna tıklayın.");

        panel.Children.Add(Action("Yedek İçeriğini Analiz Et", async (_, _) =>
        {
            if (!EnsureLicensedForAction())
            {
                return;
            }

            string file = Value("RestoreSourceFile");
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            {
                MessageBox.Show("Geçerli bir yedek dosyası seçin.", AppName);
                return;
            }

            txtPreview.Text = "Analiz ediliyor... Lütfen bekleyin.";
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("=== YEDEK İÇERİĞİ VE BÜTÜNLÜK DURUMU ===");
                sb.AppendLine($"Dosya: {Path.GetFileName(file)}");
                sb.AppendLine($"Boyut: {FormatBytes(new FileInfo(file).Length)}");
                sb.AppendLine($"Uzantı: {Path.GetExtension(file)}");
                sb.AppendLine("----------------------------------------");
                
                // Encrypted files are not opened for preview; only a note is shown.
                if (file.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                {
                    sb.AppendLine("Şifreli yedek arşivi algılandı. Geri yüklemek için parola girişi gereklidir.");
                }
                else if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    // The archive is read on a worker thread. The StringBuilder is written there
                    // and read only after the await finishes.
                    await Task.Run(() =>
                    {
                        using var archive = ZipFile.OpenRead(file);
                        // At most 40 entries are listed: an archive with 55 entries prints 40
                        // lines and then "... ve 15 dosya daha.".
                        foreach (var entry in archive.Entries.Take(40))
                        {
                            sb.AppendLine($"{entry.FullName} ({FormatBytes(entry.Length)})");
                        }
                        if (archive.Entries.Count > 40) sb.AppendLine($"... ve {archive.Entries.Count - 40} dosya daha.");
                    });
                }
                else
                {
                    // Any other extension gets only a generic note.
                    sb.AppendLine("Klasör bazlı veya standart dosya.");
                }
                txtPreview.Text = sb.ToString();
            }
            catch (Exception ex)
            {
                txtPreview.Text = "Analiz Hatası: " + ex.Message;
            }
        }, "#38BDF8"));

        panel.Children.Add(Action("GÜVENLİ GERİ YÜKLE", async (_, _) =>
        {
            if (!EnsureLicensedForAction())
            {
                return;
            }

            string file = Value("RestoreSourceFile");
            string destDir = Value("RestoreDestDir");
            string password = Value("RestorePassword");

            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            {
                MessageBox.Show("Geçerli bir kaynak dosya seçin.", AppName);
                return;
            }
            if (string.IsNullOrWhiteSpace(destDir))
            {
                MessageBox.Show("Geri yükleme hedefi boş olamaz.", AppName);
                return;
            }

            // Yanlışlıkla ezmeyi önlemek için ayrı alt klasöre yüklüyoruz
            string safeDest = Path.Combine(destDir, "Melrerex_GeriYuklenen_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));

            // Cancelling here leaves nothing on disk, since the target folder is created only
            // after confirmation.
            if (MessageBox.Show($"Mevcut dosyalarınızın zarar görmemesi için geri yükleme ayrı bir klasöre yapılacaktır.\n\nHedef: {safeDest}\n\nOnaylıyor musunuz?", 
                AppName, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;

            try
            {
                txtPreview.Text = "Veriler geri yükleniyor... Lütfen bekleyin.";
                // CreateDirectory also creates the chosen destination and any missing parents.
                Directory.CreateDirectory(safeDest);

                // Exceptions thrown inside the worker, including the password and type checks,
                // come back through the await and land in the catch below.
                await Task.Run(() =>
                {
                    // The extension decides how the file is handled, ignoring case; a name ending
                    // in .zip.enc ends with .enc and takes the decrypt path.
                    if (file.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.IsNullOrWhiteSpace(password))
                            throw new ArgumentException("Şifreli yedeklerin açılması için parola gereklidir.");

                        // The decrypted archive is written beside the source file, so the source's
                        // folder must be writable; the finally block deletes it whether extraction
                        // succeeds or fails.
                        string tempZip = file + ".decrypted.zip";
                        try
                        {
                            EncryptionHelper.DecryptFile(file, tempZip, password);
                            // Overwrite is enabled, so entries with the same path inside the
                            // archive replace each other in the target folder.
                            ZipFile.ExtractToDirectory(tempZip, safeDest, true);
                        }
                        finally { File.Delete(tempZip); }
                    }
                    else if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        ZipFile.ExtractToDirectory(file, safeDest, true);
                    }
                    else
                    {
                        throw new NotSupportedException("Desteklenmeyen dosya türü.");
                    }
                });

                // Only a successful restore is logged; AddEvent also saves the store.
                AddEvent("Restore", "Geri Yükleme", "Başarılı", "Kaynak: " + file + " -> Hedef: " + safeDest);
                txtPreview.Text = "Geri yükleme başarıyla tamamlandı!\nVerileriniz şuraya kurtarıldı:\n" + safeDest;
                MessageBox.Show("Yedek başarıyla geri yüklendi!", AppName);
            }
            catch (Exception ex)
            {
                txtPreview.Text = "Geri Yükleme Hatası: " + ex.Message;
                MessageBox.Show("Hata oluştu: " + ex.Message, AppName);
            }
        }, "#10B981"));

        shell.Children.Add(Card(panel, 0));
        shell.Children.Add(Card(txtPreview, 1));
        return shell;
    }

    /// <summary>
    /// Read-only history of every run, ordered by the StartTime string in descending order.
    /// </summary>
    private UIElement BuildVersionsView()
    {
        var shell = ModuleShell();
        var actions = new WrapPanel();
        var infoLabel = new TextBlock 
        { 
            Foreground = Brush("#DDE8F8"), 
            Margin = new Thickness(0, 0, 0, 12), 
            FontSize = 14,
            Text = "Daha önce alınan yedek sürümlerinin geçmişi:"
        };
        actions.Children.Add(infoLabel);
        shell.Children.Add(Card(actions, 0));
        
        // Stored as _activeGrid, though no action on this page uses its selection.
        _activeGrid = DataGridFor(_store.Runs.OrderByDescending(x => x.StartTime).ToList());
        Grid.SetRow(_activeGrid, 1);
        shell.Children.Add(Card(_activeGrid, 1));
        return shell;
    }

    /// <summary>
    /// Lists jobs scheduled as "Klasör Değişince". Adding one only opens the New Backup form, where
    /// that schedule has to be picked.
    /// </summary>
    private UIElement BuildSyncView()
    {
        var shell = ModuleShell();
        var panel = new WrapPanel();
        var syncDesc = new TextBlock
        {
            Foreground = Brush("#DDE8F8"),
            Margin = new Thickness(0, 0, 0, 16),
            FontSize = 14,
            Text = "Klasör Değişince seçeneğiyle kaydedilen yedekler, kaynak klasördeki dosya değişikliklerini canlı izler ve 6 saniye debouncing ile otomatik senkronize eder."
        };
        panel.Children.Add(syncDesc);
        panel.Children.Add(new Separator { Width = 900, Margin = new Thickness(0, 10, 0, 10), Background = Brush("Transparent") });
        panel.Children.Add(Action("Yeni Canlı Senkronizasyon Görevi Ekle", (_, _) => ShowModule("NewBackup"), "#38BDF8"));
        panel.Children.Add(Action("İzleme Modülünü Güncelle", (_, _) => 
        { 
            // This button runs without a license check.
            _scheduler?.UpdateWatchers(); 
            MessageBox.Show("Klasör izleme motoru güncellendi.", AppName); 
        }, "#10B981"));
        
        shell.Children.Add(Card(panel, 0));
        
        // Compares the exact combo text saved in the job's Schedule field.
        var syncJobs = _store.Jobs.Where(x => !x.IsDeleted && x.Schedule == "Klasör Değişince").ToList();
        _activeGrid = DataGridFor(syncJobs);
        Grid.SetRow(_activeGrid, 1);
        shell.Children.Add(Card(_activeGrid, 1));
        return shell;
    }

    /// <summary>
    /// Encrypts or decrypts one chosen file with a password. Both actions run synchronously on the
    /// UI thread.
    /// </summary>
    private UIElement BuildEncryptionView()
    {
        var shell = ModuleShell();
        var panel = new WrapPanel();
        AddInput(panel, "EncSourceFile", "Şifrelenecek/Çözülecek Dosya", 350, "");
        panel.Children.Add(Action("Seç", (_, _) =>
        {
            var ofd = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "Tüm Dosyalar (*.*)|*.*",
                Title = "İşlem yapılacak dosyayı seçin"
            };
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK && _inputs.TryGetValue("EncSourceFile", out var ctrl))
            {
                if (ctrl is TextBox txt) txt.Text = ofd.FileName;
            }
        }, "#475569"));
        AddInput(panel, "EncPassword", "Şifreleme Anahtarı", 220, "");

        var txtLog = ReadOnlyText("Hassas ve kritik dosyalarınızı (Word, Excel, PDF vb.) AES-256 algoritmasıyla bağımsız olarak manuel olarak şifreleyebilir veya şifresini çözebilirsiniz.");

        panel.Children.Add(Action("Dosyayı AES-256 Şifrele", (_, _) =>
        {
            if (!EnsureLicensedForAction())
            {
                return;
            }

            string file = Value("EncSourceFile");
            string pwd = Value("EncPassword");

            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            {
                MessageBox.Show("Dosya bulunamadı.", AppName);
                return;
            }
            if (string.IsNullOrWhiteSpace(pwd))
            {
                MessageBox.Show("Parola boş olamaz.", AppName);
                return;
            }

            try
            {
                // The output name appends ".telratia": "report.pdf" becomes "report.pdf.telratia".
                string outFile = file + ".telratia";
                EncryptionHelper.EncryptFile(file, outFile, pwd);
                AddEvent("Crypt", "Şifreleme", "Başarılı", Path.GetFileName(file) + " -> " + Path.GetFileName(outFile));
                txtLog.Text = "Dosya Başarıyla Şifrelendi!\nOluşturulan: " + outFile;
                MessageBox.Show("Şifreleme başarılı!", AppName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hata: " + ex.Message, AppName);
            }
        }, "#EF4444"));

        panel.Children.Add(Action("Şifreyi Çöz (De-Crypt)", (_, _) =>
        {
            if (!EnsureLicensedForAction())
            {
                return;
            }

            string file = Value("EncSourceFile");
            string pwd = Value("EncPassword");

            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            {
                MessageBox.Show("Dosya bulunamadı.", AppName);
                return;
            }
            if (string.IsNullOrWhiteSpace(pwd))
            {
                MessageBox.Show("Parola boş olamaz.", AppName);
                return;
            }

            try
            {
                // ".telratia" is 9 characters long, so [..^9] strips it: "report.pdf.telratia"
                // gives "report.pdf". Case is ignored, so ".TELRATIA" is stripped too. Any other
                // name gets ".decrypted" appended, so "x.bin" gives "x.bin.decrypted".
                string outFile = file.EndsWith(".telratia", StringComparison.OrdinalIgnoreCase)
                    ? file[..^9]
                    : file + ".decrypted";
                
                EncryptionHelper.DecryptFile(file, outFile, pwd);
                AddEvent("Crypt", "Şifre Çözme", "Başarılı", Path.GetFileName(file) + " -> " + Path.GetFileName(outFile));
                txtLog.Text = "Şifre Başarıyla Çözüldü!\nOluşturulan: " + outFile;
                MessageBox.Show("Şifre çözme başarılı!", AppName);
            }
            catch (Exception ex)
            {
                // Every exception gets the same wrong-password-or-corrupt message, followed by the
                // exception text.
                MessageBox.Show("Şifre çözülemedi. Parola yanlış veya dosya bozuk olabilir.\nDetay: " + ex.Message, AppName);
            }
        }, "#10B981"));

        shell.Children.Add(Card(panel, 0));
        shell.Children.Add(Card(txtLog, 1));
        return shell;
    }

    /// <summary>
    /// Run history with clear, CSV and text-summary actions; the grid lists runs newest Id first.
    /// </summary>
    private UIElement BuildReportsView()
    {
        var shell = ModuleShell();
        var actions = new WrapPanel();
        actions.Children.Add(Action("Raporları Temizle", (_, _) =>
        {
            if (!EnsureLicensedForAction())
            {
                return;
            }

            if (MessageBox.Show("Tüm rapor geçmişi silinecektir. Emin misiniz?", AppName, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Only runs are cleared and security events stay. Because NextId returns 1 for an
                // empty list, run Ids start again at 1.
                _store.Runs.Clear();
                SaveStore();
                ShowModule("Reports");
            }
        }, "#EF4444"));
        actions.Children.Add(Action("CSV Dışa Aktar", (_, _) =>
        {
            if (!EnsureLicensedForAction())
            {
                return;
            }

            // ExportReportsCsv also logs an event, which saves the store.
            var path = ExportReportsCsv();
            MessageBox.Show("Rapor CSV olarak kaydedildi:\n" + path, AppName);
        }, "#10B981"));
        actions.Children.Add(Action("TXT Sistem Sağlık & Koruma Raporu", (_, _) =>
        {
            if (!EnsureLicensedForAction())
            {
                return;
            }

            try
            {
                // One file per day: a second summary on the same day replaces the first, since
                // WriteAllText overwrites.
                string path = Path.Combine(AppContext.BaseDirectory, "exports", $"telratia-saglik-{DateTime.Now:yyyyMMdd}.txt");
                // The path always has a folder part, hence the null-forgiving operator.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var sb = new StringBuilder();
                sb.AppendLine("==================================================");
                sb.AppendLine("          TELRATIA - VERİ KORUMA RAPORU        ");
                sb.AppendLine("==================================================");
                sb.AppendLine($"Tarih          : {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
                sb.AppendLine($"Bilgisayar     : {Environment.MachineName}");
                // Counts every non-deleted plan regardless of Status, whereas the dashboard tile
                // also requires Status "Aktif".
                sb.AppendLine($"Aktif Planlar  : {_store.Jobs.Count(j => !j.IsDeleted)} adet");
                sb.AppendLine($"Başarılı İşlem : {_store.Runs.Count(r => r.Result == "Başarılı")} adet");
                sb.AppendLine($"Hatalı İşlem   : {_store.Runs.Count(r => r.Result == "Başarısız")} adet");
                sb.AppendLine($"Korunan Boyut  : {FormatBytes(_store.Runs.Sum(r => r.TotalBytes))}");
                sb.AppendLine("==================================================");
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                MessageBox.Show("TXT Rapor oluşturuldu:\n" + path, AppName);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hata: " + ex.Message, AppName);
            }
        }, "#38BDF8"));

        shell.Children.Add(Card(actions, 0));
        _activeGrid = DataGridFor(_store.Runs.OrderByDescending(x => x.Id).ToList());
        Grid.SetRow(_activeGrid, 1);
        shell.Children.Add(Card(_activeGrid, 1));
        return shell;
    }

    /// <summary>
    /// Edits the default destination, the retention limit and the start-on-boot flag.
    /// </summary>
    private UIElement BuildSettingsView()
    {
        var shell = ModuleShell();
        var panel = new WrapPanel();
        AddInput(panel, "DefaultDestination", "Varsayılan Hedef", 250, _store.Settings.DefaultDestination);
        AddInput(panel, "KeepLastX", "Tutulacak Son Yedek Limiti", 160, _store.Settings.KeepLastXBackups.ToString());
        AddCombo(panel, "StartOnBoot", "Sistem Açılışında Başlat", 180, new[] { "Evet", "Hayır" });
        ((ComboBox)_inputs["StartOnBoot"]).SelectedIndex = _store.Settings.StartOnBoot ? 0 : 1;
        panel.Children.Add(Action("Ayarları Kaydet", (_, _) =>
        {
            if (!EnsureLicensedForAction())
            {
                return;
            }

            _store.Settings.DefaultDestination = Value("DefaultDestination");
            _store.Settings.StartOnBoot = Value("StartOnBoot") == "Evet";
            // A non-numeric entry silently keeps the previous limit. Zero or a negative number is
            // stored as given, which turns pruning off in ManageBackupRetention.
            if (int.TryParse(Value("KeepLastX"), out var keep)) _store.Settings.KeepLastXBackups = keep;
            _store.Settings.UpdatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            SaveStore();
            // The scheduler is started here when the flag is on but never stopped when it is off.
            if (_store.Settings.StartOnBoot) _scheduler?.Start();
            MessageBox.Show("Ayarlar kaydedildi.", AppName);
            ShowModule("Settings");
        }));
        shell.Children.Add(Card(panel, 0));
        return shell;
    }

    /// <summary>
    /// Static information page built from fixed strings. ShowModule lets it open while the app is
    /// locked.
    /// </summary>
    private UIElement BuildDeveloperView()
    {
        var shell = ModuleShell();
        
        // Scrollable card layout for Developer profile
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var container = new StackPanel { MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(20) };
        scroll.Content = container;

        // Logo & name header
        var headerPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 24) };
        var logoCircle = new System.Windows.Shapes.Ellipse { Width = 56, Height = 56, Fill = Brush("#10B981"), Margin = new Thickness(0, 0, 16, 0) };
        headerPanel.Children.Add(logoCircle);
        var nameTextPanel = new StackPanel();
        nameTextPanel.Children.Add(new TextBlock { Text = "Melrerex Suite", FontSize = 26, FontWeight = FontWeights.Black, Foreground = Brushes.White });
        nameTextPanel.Children.Add(new TextBlock { Text = "C# WPF Masaüstü Uygulama", Foreground = Brush("#94A3B8"), Margin = new Thickness(0, 4, 0, 0) });
        headerPanel.Children.Add(nameTextPanel);
        container.Children.Add(headerPanel);

        AddDevInfoCard(container, "GELİŞTİRİCİ", "Örnek Geliştirici");
        AddDevInfoCard(container, "E-POSTA", "contact@backup-studio.example");
        AddDevInfoCard(container, "TELEFON", "0500 000 00 00");
        AddDevInfoCard(container, "WEB SİTESİ", "www.backup-studio.example");

        var copyCard = new Border
        {
            Background = Brush("#111827"),
            BorderBrush = Brush("#1E293B"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(22, 18, 22, 18),
            Margin = new Thickness(0, 24, 0, 0)
        };
        var copyStack = new StackPanel();
        copyStack.Children.Add(new TextBlock { Text = "© 2026 Melrerex Suite - Tüm Hakları Saklıdır. Melrerex Suite tarafından geliştirilmiştir.", Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        copyStack.Children.Add(new TextBlock { Text = "www.backup-studio.example", Foreground = Brush("#10B981"), FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 10) });
        copyStack.Children.Add(new TextBlock { Text = "C#, Python, C++ ve özel yazılım projeleri geliştirmek için bizimle iletişime geçebilirsiniz.", Foreground = Brush("#94A3B8"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        copyStack.Children.Add(new TextBlock { Text = "İletişim: contact@backup-studio.example", Foreground = Brush("#94A3B8") });
        copyStack.Children.Add(new TextBlock { Text = "0500 000 00 00", Foreground = Brush("#94A3B8") });
        copyCard.Child = copyStack;
        container.Children.Add(copyCard);

        shell.Children.Add(Card(scroll, 0));
        return shell;
    }

    /// <summary>
    /// Appends a small card to the parent with a caption above a value.
    /// </summary>
    private void AddDevInfoCard(StackPanel parent, string label, string value)
    {
        var card = new Border
        {
            Background = Brush("#111827"),
            BorderBrush = Brush("#1E293B"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 12, 18, 12),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = label, Foreground = Brush("#64748B"), FontSize = 10, FontWeight = FontWeights.Black, Margin = new Thickness(0, 0, 0, 4) });
        stack.Children.Add(new TextBlock { Text = value, Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.Bold });
        card.Child = stack;
        parent.Children.Add(card);
    }

    /// <summary>
    /// Contact fields and buttons for trial and key activation, plus a status text.
    /// </summary>
    private UIElement BuildLicenseView()
    {
        var shell = ModuleShell();
        var panel = new WrapPanel();
        AddInput(panel, "LicenseFullName", "Ad soyad", 210, "");
        AddInput(panel, "LicenseEmail", "E-posta", 220, "");
        AddInput(panel, "LicensePhone", "Telefon", 150, "");
        AddInput(panel, "LicenseKey", "Lisans anahtarı", 220, "");
        // StartTrial and ActivateKey match RoutedEventHandler, so they are passed as method
        // groups.
        panel.Children.Add(Action("15 Gün Deneme Başlat", StartTrial, "#38BDF8"));
        panel.Children.Add(Action("Lisans Anahtarı Aktif Et", ActivateKey, "#38BDF8"));
        panel.Children.Add(Action("API Kontrol Et", async (_, _) => await RefreshLicenseStatusAsync()));
        shell.Children.Add(Card(panel, 0));
        // The status text is a snapshot taken at build time, including the current API status
        // line. It changes only when the view is rebuilt, which all three license actions do
        // through ShowModule.
        var txtStatus = ReadOnlyText(
            "TelraTia Lisans Durumu\n" + new string('-', 50) +
            "\nUygulama       : TelraTia " + AppVersion +
            "\nCihaz Kimliği  : " + SafirLicense.GetDeviceId() +
            "\nKullanım       : " + (_licenseUnlocked ? "AÇIK" : "KİLİTLİ") +
            "\nAPI Durumu     : " + TxtApiStatus.Text +
            "\n\nLisans yoksa veya deneme süresi bittiyse sistem soft-lock moduna geçer, yedek alınamaz.");
        Grid.SetRow(txtStatus, 1);
        shell.Children.Add(Card(txtStatus, 1));
        return shell;
    }

    /// <summary>
    /// Uses 1024-based steps with one decimal. The integer divisions drop remainders before the
    /// final floating division: 1,572,864 bytes gives 1536, then 1.5 MB; 1,610,612,736 gives 1536
    /// MB, then 1.5 GB; 1536 gives 1.5 KB; and 512 stays "512 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1024L / 1024L / 1024.0:0.0} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / 1024L / 1024.0:0.0} MB";
        if (bytes >= 1024L) return $"{bytes / 1024.0:0.0} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// All three contact fields are required. Value returns an empty string for a field still
    /// showing its placeholder, so untouched fields fail the check. Whatever the API answers, its
    /// status is shown and the flag is recomputed from the local license.
    /// </summary>
    private async void StartTrial(object sender, RoutedEventArgs e)
    {
        var fullName = Value("LicenseFullName");
        var email = Value("LicenseEmail");
        var phone = Value("LicensePhone");
        if (string.IsNullOrWhiteSpace(fullName) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(phone))
        {
            MessageBox.Show("15 günlük deneme için ad soyad, e-posta ve telefon gerekli.", AppName);
            return;
        }

        var result = await _apiClient.StartTrialAsync(fullName, email, phone, AppVersion);
        SetLicenseStateFromApiResult(result);
        MessageBox.Show(result.Status, AppName);
        // The Dashboard opens only if the local license now unlocks the app; otherwise the License
        // view is rebuilt with the new status.
        ShowModule(_licenseUnlocked ? "Dashboard" : "License");
    }

    /// <summary>
    /// Sends the entered key to the API, then applies the result the same way as StartTrial.
    /// </summary>
    private async void ActivateKey(object sender, RoutedEventArgs e)
    {
        var key = Value("LicenseKey");
        if (string.IsNullOrWhiteSpace(key))
        {
            MessageBox.Show("Lisans anahtarı boş olamaz.", AppName);
            return;
        }

        var result = await _apiClient.ActivateKeyAsync(key, AppVersion);
        SetLicenseStateFromApiResult(result);
        MessageBox.Show(result.Status, AppName);
        ShowModule(_licenseUnlocked ? "Dashboard" : "License");
    }

    /// <summary>
    /// Unlike the startup sync, this refresh neither starts nor stops the scheduler; it only
    /// updates the state and rebuilds the License view.
    /// </summary>
    private async Task RefreshLicenseStatusAsync()
    {
        var result = await _apiClient.RegisterAndVerifyAsync(AppVersion);
        SetLicenseStateFromApiResult(result);
        ShowModule("License");
    }

    /// <summary>
    /// A missing file keeps the default empty store, and JSON that deserializes to null also gives
    /// a new store. On any read or parse error, the file is copied to a ".bozuk" sibling, replacing
    /// an earlier copy, and the app starts empty. The original file stays on disk until the next
    /// SaveStore overwrites it.
    /// </summary>
    private void LoadStore()
    {
        try
        {
            if (File.Exists(_dataPath))
            {
                var json = File.ReadAllText(_dataPath);
                _store = System.Text.Json.JsonSerializer.Deserialize<TelraTiaStore>(json, _jsonOptions) ?? new TelraTiaStore();
            }
        }
        catch (Exception ex)
        {
            _store = new TelraTiaStore();
            try { File.Copy(_dataPath, _dataPath + ".bozuk", true); } catch { }
            MessageBox.Show("Kayıt dosyası okunamadı, boş kayıtla başlatıldı. Eski dosya korundu: " + _dataPath + ".bozuk\nDetay: " + ex.Message, AppName);
        }
    }

    /// <summary>
    /// Writes the second copy first and the main file second, so if the main write fails, the copy
    /// already holds the new state. Every failure ends in a message box and nothing is thrown, so
    /// callers carry on as if the save succeeded.
    /// </summary>
    private void SaveStore()
    {
        try
        {
            // This copy is overwritten on each save and matches the main file after a full
            // success.
            var backupPath = Path.Combine(AppContext.BaseDirectory, "telratia_backup.json");
            File.WriteAllText(backupPath, System.Text.Json.JsonSerializer.Serialize(_store, _jsonOptions));
            File.WriteAllText(_dataPath, System.Text.Json.JsonSerializer.Serialize(_store, _jsonOptions));
        }
        catch (Exception ex)
        {
            MessageBox.Show("Veriler kaydedilemedi! Değişiklikler yeniden başlatınca kaybolabilir.\nDetay: " + ex.Message, AppName);
        }
    }

    /// <summary>
    /// Records a UI action as a security event: action goes to Action, and category and details are
    /// joined with " | " into Details. Each call rewrites the whole store file through SaveStore.
    /// </summary>
    private void AddEvent(string action, string category, string result, string details)
    {
        _store.Events.Add(new SecurityEvent
        {
            Id = NextId(_store.Events),
            Date = DateTime.Now.ToString("yyyy-MM-dd"),
            Time = DateTime.Now.ToString("HH:mm:ss"),
            User = Environment.UserName,
            Machine = Environment.MachineName,
            Action = action,
            Result = result,
            Details = category + " | " + details,
            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
        });
        SaveStore();
    }

    /// <summary>
    /// Runs the job selected in _activeGrid; only grids whose rows are BackupJob objects can supply
    /// one. The run is recorded through LogJobCompleted just like a scheduled run, then summarised
    /// in a message.
    /// </summary>
    private async Task RunSelectedJobAsync()
    {
        if (!EnsureLicensedForAction())
        {
            return;
        }

        if (_activeGrid?.SelectedItem is not BackupJob job)
        {
            MessageBox.Show("Lütfen tablodan bir yedekleme planı seçin.", AppName);
            return;
        }

        // The message box is modal, so the backup starts only after the user dismisses it.
        MessageBox.Show("'" + job.JobName + "' yedekleme görevi başlatıldı. İşlem bittiğinde raporlar sekmesinde görüntülenecektir.", AppName);

        // Hızlı / Akıllı Fark Yedek desteği
        string differentialBaseline = "";
        // Only the "Fark Yedek" type gets a baseline, taken from the store for this job's Id;
        // every other type passes an empty string.
        if (job.BackupType == "Fark Yedek")
        {
            differentialBaseline = BackupScheduler.LastFullBackupTime(_store, job.Id);
        }

        var run = await BackupEngine.RunJobAsync(job, differentialBaseline);
        // Called on the UI thread, so the Dispatcher.Invoke inside runs its body at once, before
        // the summary below appears.
        LogJobCompleted(run, job);
        MessageBox.Show($"Yedekleme {run.Result}!\nKopyalanan Dosya: {run.CopiedFiles}\nSıkıştırılan Boyut: {FormatBytes(run.TotalBytes)}\nHata/Detay: {run.ErrorMessage}", AppName);
    }

    /// <summary>
    /// Writes all runs, newest Id first, to a new file whose name carries a timestamp to the
    /// second. Text fields are quoted through Csv and numeric fields are written raw. The export is
    /// logged as an event, which saves the store.
    /// </summary>
    private string ExportReportsCsv()
    {
        var exports = Path.Combine(AppContext.BaseDirectory, "exports");
        Directory.CreateDirectory(exports);
        var path = Path.Combine(exports, $"telratia-reports-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        var sb = new StringBuilder();
        sb.AppendLine("Id,JobName,StartTime,EndTime,TotalBytes,CopiedFiles,SkippedFiles,Result,ErrorMessage");
        foreach (var r in _store.Runs.OrderByDescending(x => x.Id))
        {
            sb.AppendLine($"{r.Id},{Csv(r.JobName)},{Csv(r.StartTime)},{Csv(r.EndTime)},{r.TotalBytes},{r.CopiedFiles},{r.SkippedFiles},{Csv(r.Result)},{Csv(r.ErrorMessage)}");
        }
        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        AddEvent("Report", "CSV Export", "Başarılı", path);
        return path;
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any quote inside it: He said "hi" becomes "He
    /// said ""hi""". Commas and line breaks then stay inside one field.
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Sidebar badge text and colour follow the license flag alone.
    /// </summary>
    private void RefreshSidebar()
    {
        TxtSidebarStatus.Text = _licenseUnlocked ? "KORUMA AKTİF" : "SİSTEM KİLİTLİ";
        TxtSidebarStatus.Foreground = _licenseUnlocked ? Brush("#10B981") : Brush("#EF4444");
    }

    /// <summary>
    /// Returns the largest Id plus one, or 1 for an empty list: Ids 1, 2 and 5 give 6, and gaps are
    /// never filled. Soft-deleted records still count because they stay in the list.
    /// </summary>
    private int NextId<T>(IEnumerable<T> collection) where T : SoftRecord
    {
        return !collection.Any() ? 1 : collection.Max(x => x.Id) + 1;
    }

    /// <summary>
    /// Textbox with a browse button, registered under key. The textbox width leaves 72 units for
    /// the 58-wide button and spacing. The button is added first and docked right, so the textbox,
    /// added last, fills the remaining width. The ToolTip equals the label, so Value treats text
    /// equal to the label as empty, though no placeholder is written here.
    /// </summary>
    private void AddFolderInput(Panel panel, string key, string label, double width, string value = "")
    {
        var input = new TextBox { Width = width - 72, Text = value, ToolTip = label };
        var button = Action("Seç", (_, _) =>
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = label,
                UseDescriptionForTitle = true,
                SelectedPath = Directory.Exists(input.Text) ? input.Text : ""
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) input.Text = dialog.SelectedPath;
        }, "#38BDF8");
        button.Width = 58;
        var wrapper = new DockPanel { Width = width };
        DockPanel.SetDock(button, Dock.Right);
        wrapper.Children.Add(button);
        wrapper.Children.Add(input);
        // The textbox itself is registered, not the wrapper, so Value finds a TextBox.
        _inputs[key] = input;
        panel.Children.Add(FieldWrap(label, wrapper, width));
    }

    /// <summary>
    /// Stacks a small bold caption above the control at a fixed width; the right and bottom margins
    /// space the fields inside a WrapPanel.
    /// </summary>
    private static StackPanel FieldWrap(string label, UIElement child, double width)
    {
        var panel = new StackPanel { Width = width, Margin = new Thickness(0, 0, 12, 10) };
        panel.Children.Add(new TextBlock { Text = label, Foreground = Brush("#94A3B8"), FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 5) });
        panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Creates a styled button with the handler attached. FindResource throws when the
    /// "ActionButton" resource is missing, so that style must exist in the window's resources.
    /// </summary>
    private Button Action(string text, RoutedEventHandler handler, string color = "#38BDF8")
    {
        var button = new Button
        {
            Content = text,
            Background = Brush(color),
            Foreground = Brush(ActionTextColor(color)),
            Style = (Style)FindResource("ActionButton")
        };
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// An unknown key gives "". A TextBox whose text equals its ToolTip counts as an untouched
    /// placeholder and gives "". Other text and a ComboBox's selected item come back trimmed, and
    /// no selection gives "".
    /// </summary>
    private string Value(string key)
    {
        if (!_inputs.TryGetValue(key, out var control)) return "";
        if (control is TextBox textBox) return (textBox.Text == textBox.ToolTip?.ToString() ? "" : textBox.Text).Trim();
        if (control is ComboBox comboBox) return (comboBox.SelectedItem?.ToString() ?? "").Trim();
        return "";
    }

    /// <summary>
    /// ColorConverter accepts both hex codes and named colours such as "Transparent", used in the
    /// Sync view; each call creates a new brush.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Only the red and green backgrounds get white text, compared ignoring case; every other
    /// colour gets near-black text.
    /// </summary>
    private static string ActionTextColor(string color)
    {
        return color.Equals("#EF4444", StringComparison.OrdinalIgnoreCase)
            || color.Equals("#10B981", StringComparison.OrdinalIgnoreCase)
            ? "#FFFFFF"
            : "#020617";
    }

    /// <summary>
    /// Standard view layout: an auto-height top row for the action card and a row that takes the
    /// remaining height for a grid or text.
    /// </summary>
    private Grid ModuleShell()
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    /// <summary>
    /// Puts the child in a bordered panel and places that border in the given grid row; only row 0
    /// gets a bottom margin to separate it from the row below.
    /// </summary>
    private static Border Card(UIElement child, int row = 0)
    {
        var border = new Border
        {
            Background = Brush("#111C2F"),
            BorderBrush = Brush("#334155"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Margin = row == 0 ? new Thickness(0, 0, 0, 16) : new Thickness(0),
            Child = child
        };
        Grid.SetRow(border, row);
        return border;
    }

    /// <summary>
    /// Dashboard tile with a small caption above a large value drawn in the accent colour.
    /// </summary>
    private static Border MetricCard(string title, string value, string accent = "#10B981")
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, Foreground = Brush("#CBD5E1"), FontSize = 11, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = value, Foreground = Brush(accent), FontSize = 22, FontWeight = FontWeights.Black, Margin = new Thickness(0, 6, 0, 0) });
        return new Border
        {
            Background = Brush("#111C2F"),
            BorderBrush = Brush("#334155"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 10, 10),
            Child = panel
        };
    }

    /// <summary>
    /// Accepts any sequence. Columns are generated from the public properties of the row type, so a
    /// property added to a row class shows up as a new column.
    /// </summary>
    private DataGrid DataGridFor(IEnumerable rows)
    {
        var grid = new DataGrid
        {
            ItemsSource = rows,
            AutoGenerateColumns = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brush("#08111F"),
            Foreground = Brush("#F8FAFC"),
            ColumnWidth = DataGridLength.SizeToCells,
            MinColumnWidth = 90,
            Style = (Style)FindResource(typeof(DataGrid))
        };
        // Row text is forced light so it stays readable on the dark grid background.
        grid.LoadingRow += (_, e) => e.Row.Foreground = Brush("#F8FAFC");
        // Only generated text columns get the light, single-line style; other generated columns,
        // such as checkboxes for booleans, keep their default look.
        grid.AutoGeneratingColumn += (_, e) =>
        {
            if (e.Column is DataGridTextColumn textColumn)
            {
                textColumn.ElementStyle = ReadableGridTextStyle();
            }
        };
        return grid;
    }

    /// <summary>
    /// A new style object is built for each text column.
    /// </summary>
    private static Style ReadableGridTextStyle()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brush("#F8FAFC")));
        style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap));
        return style;
    }

    /// <summary>
    /// The monospace font keeps the padded label columns in the license status text aligned.
    /// </summary>
    private static TextBox ReadOnlyText(string text) => new()
    {
        Text = text,
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Background = Brush("#08111F"),
        Foreground = Brush("#F8FAFC"),
        BorderBrush = Brush("#334155"),
        FontFamily = new FontFamily("Consolas"),
        FontSize = 13,
        Padding = new Thickness(14)
    };

    /// <summary>
    /// Text field that shows its label as placeholder text. The ToolTip is set to the same label,
    /// which is how Value recognises the placeholder. A non-blank initial value is shown as is: a
    /// retention limit of "5" appears as 5.
    /// </summary>
    private void AddInput(Panel panel, string key, string label, double width, string value = "")
    {
        var input = new TextBox { Width = width, Text = value };
        // Only the exact placeholder is cleared on focus, so real text survives refocusing; a
        // blank field gets the label back on blur.
        input.GotFocus += (_, _) => { if (input.Text == label) input.Clear(); };
        input.LostFocus += (_, _) => { if (string.IsNullOrWhiteSpace(input.Text)) input.Text = label; };
        if (string.IsNullOrWhiteSpace(value)) input.Text = label;
        input.ToolTip = label;
        _inputs[key] = input;
        panel.Children.Add(FieldWrap(label, input, width));
    }

    /// <summary>
    /// Combo box registered under key. Its template shows each item through a TextBlock bound to
    /// the item itself with light text.
    /// </summary>
    private void AddCombo(Panel panel, string key, string label, double width, string[] options)
    {
        var template = new DataTemplate();
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding("."));
        text.SetValue(TextBlock.ForegroundProperty, Brush("#F8FAFC"));
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        template.VisualTree = text;
        var combo = new ComboBox 
        { 
            Width = width, 
            ItemsSource = options, 
            ToolTip = label, 
            Foreground = Brush("#F8FAFC"),
            Background = Brush("#0F172A"),
            ItemTemplate = template
        };
        // The first option starts selected, so Value returns it until the user picks another; an
        // empty option list leaves no selection and Value returns "".
        if (options.Length > 0) combo.SelectedIndex = 0;
        _inputs[key] = combo;
        panel.Children.Add(FieldWrap(label, combo, width));
    }
}
