/*
 * Defines the stored data for backup jobs, backup runs, security events, deleted-record snapshots
 * and settings, all held in one store object. It also provides an HTTP client that registers this
 * device with a license API and brings the local license state in line with the reply. The trial
 * and key-activation paths combine local SafirLicense calls with the same register-and-verify
 * step. Exceptions raised inside the client's try blocks become offline or local-mode results
 * instead of propagating. The API base URL is read once per client from a JSON file next to the
 * executable, and a loopback address is used when that is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Json;
using SafirLicenseCore;

namespace TelraTia;

/// <summary>
/// Base for stored records, with an id, a creation stamp kept as text, a status that defaults to
/// "Aktif" and a soft-delete flag.
/// </summary>
public abstract class SoftRecord
{
    public int Id { get; set; }
    public string CreatedAt { get; set; } = "";
    public string Status { get; set; } = "Aktif";
    public bool IsDeleted { get; set; }
}

public class BackupJob : SoftRecord
{
    public string JobName { get; set; } = "";
    public string SourcePath { get; set; } = "";
    public string DestinationPath { get; set; } = "";
    public string BackupType { get; set; } = "Tam Yedek";
    public string Compression { get; set; } = "Yok";
    public string CompressionLevel { get; set; } = "Normal";
    public string Schedule { get; set; } = "Manuel";
    public string ScheduleTime { get; set; } = "00:00";
    public string LastRun { get; set; } = "Hiç Çalışmadı";
    public string LastResult { get; set; } = "Bekliyor";
    public bool IsPasswordProtected { get; set; }
    public string Password { get; set; } = "";
    public bool BackupSubfolders { get; set; } = true;
    public string FileFilters { get; set; } = "*";
    public bool MirrorDeleteEnabled { get; set; }
}

/// <summary>
/// JobId refers to the Id of the BackupJob that this run executed, and JobName is copied alongside
/// it.
/// </summary>
public class BackupRun : SoftRecord
{
    public int JobId { get; set; }
    public string JobName { get; set; } = "";
    public string StartTime { get; set; } = "";
    public string EndTime { get; set; } = "";
    public long TotalBytes { get; set; }
    public int CopiedFiles { get; set; }
    public int SkippedFiles { get; set; }
    public int FailedFiles { get; set; }
    public string Result { get; set; } = "";
    public string ErrorMessage { get; set; } = "";
}

public class SecurityEvent : SoftRecord
{
    public string Date { get; set; } = "";
    public string Time { get; set; } = "";
    public string User { get; set; } = "";
    public string Machine { get; set; } = "";
    public string Action { get; set; } = "";
    public string Result { get; set; } = "";
    public string Details { get; set; } = "";
}

/// <summary>
/// A separate snapshot of a removed record: the name of its source list, the original RecordId and
/// the record serialized to JSON, all independent of the IsDeleted flag.
/// </summary>
public class DeletedRecord
{
    public int Id { get; set; }
    public string Table { get; set; } = "";
    public int RecordId { get; set; }
    public string DeletedAt { get; set; } = "";
    public string DataJson { get; set; } = "";
}

public class AppSettings
{
    public bool StartOnBoot { get; set; } = true;
    public string DefaultDestination { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SafirYedekler");
    public int KeepLastXBackups { get; set; } = 5;
    public string UpdatedAt { get; set; } = "";
}

/// <summary>
/// Root object holding every collection and the settings; each list starts empty, so a newly
/// constructed store has no null collections.
/// </summary>
public class TelraTiaStore
{
    public AppSettings Settings { get; set; } = new();
    public List<BackupJob> Jobs { get; set; } = new();
    public List<BackupRun> Runs { get; set; } = new();
    public List<SecurityEvent> Events { get; set; } = new();
    public List<DeletedRecord> DeletedRecords { get; set; } = new();
}

/// <summary>
/// LicenseActive defaults to false; the client derives adjusted results from this record with
/// `with` expressions.
/// </summary>
public sealed record SafirApiPingResult(bool Connected, string DeviceId, string Status, bool LicenseActive = false);

public sealed class TelraTiaApiClient
{
    /// <summary>
    /// One shared instance for all clients; a request that exceeds the 4 second timeout throws, and
    /// the catch blocks below turn that into an offline result.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(4)
    };

    private readonly string _baseUrl;

    public TelraTiaApiClient()
    {
        _baseUrl = LoadBaseUrl();
    }

    /// <summary>
    /// Registers the device and then verifies its license, with both calls sending the same request
    /// body; verification drives local license changes.
    /// </summary>
    public async System.Threading.Tasks.Task<SafirApiPingResult> RegisterAndVerifyAsync(string appVersion)
    {
        string deviceId = SafirLicense.GetDeviceId();
        var request = new Safir.Shared.DeviceRegistrationRequest(
            deviceId,
            "TelraTia",
            appVersion,
            Environment.MachineName,
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            "SAFIR_DEVICE_ID_V1");

        try
        {
            using var registerResponse = await Http.PostAsJsonAsync(_baseUrl + "/api/devices/register", request);
            // A failed registration returns before verification is attempted.
            if (!registerResponse.IsSuccessStatusCode)
                return new SafirApiPingResult(false, deviceId, "API cihaz kaydi basarisiz.");

            using var verifyResponse = await Http.PostAsJsonAsync(_baseUrl + "/api/licenses/verify", request);
            if (!verifyResponse.IsSuccessStatusCode)
                return new SafirApiPingResult(false, deviceId, "API lisans kontrolu basarisiz.");

            var verification = await verifyResponse.Content.ReadFromJsonAsync<Safir.Shared.LicenseVerificationResponse>();
            // A missing or null response body counts as an inactive license.
            bool licenseActive = verification?.LicenseActive ?? false;
            // RemoteDisabled takes precedence: the local activation is cleared even when
            // LicenseActive is also true, and dashboard sync happens only when the license is
            // active and not disabled.
            if (verification?.RemoteDisabled == true)
                SafirLicense.ClearLocalActivation("TelraTia");
            else if (licenseActive)
                SafirLicense.SyncDashboardLicense("TelraTia", verification.LicenseModel, verification.ExpiresAt);

            string status = verification is null
                ? "API cevap bos."
                : licenseActive
                    ? "API: lisans aktif, lokal cihaz kaydi senkron"
                    : "API: " + verification.Status;

            // Connected is true whenever both HTTP calls succeeded, even if the license turned out
            // to be inactive.
            return new SafirApiPingResult(true, deviceId, status, licenseActive);
        }
        catch
        {
            // Any exception, including a timeout or a JSON read failure, is reported as not
            // connected.
            return new SafirApiPingResult(false, deviceId, "API: offline, lokal mod");
        }
    }

    /// <summary>
    /// Creates a trial on the API, using the lowercased email as the key identifier, or the device
    /// id when the email is blank.
    /// </summary>
    public async System.Threading.Tasks.Task<SafirApiPingResult> StartTrialAsync(string fullName, string email, string phone, string appVersion)
    {
        string deviceId = SafirLicense.GetDeviceId();
        var request = new Safir.Shared.CreateLicenseRequest(
            string.IsNullOrWhiteSpace(email) ? deviceId : email.Trim().ToLowerInvariant(),
            fullName.Trim(),
            email.Trim().ToLowerInvariant(),
            phone.Trim(),
            deviceId,
            1,
            15,
            "TRIAL_15_DAYS");

        try
        {
            using var response = await Http.PostAsJsonAsync(_baseUrl + "/api/licenses", request);
            if (!response.IsSuccessStatusCode)
                return new SafirApiPingResult(false, deviceId, "API deneme lisansi olusturulamadi.");

            // The local trial starts only after the API accepted the license, and it is then
            // synced through register-and-verify.
            bool localOk = SafirLicense.StartTrialLocal(fullName, email, phone, "TelraTia");
            var register = await RegisterAndVerifyAsync(appVersion);
            // For example, when the local trial succeeds but the API still reports the license
            // inactive, the result shows LicenseActive true with the pending-match status.
            return register with
            {
                LicenseActive = register.LicenseActive || localOk,
                Status = localOk && !register.LicenseActive ? "15 gun deneme basladi, API eslesmesi bekliyor." : register.Status
            };
        }
        catch
        {
            // When the API cannot be reached, a local trial is still attempted, and Connected
            // mirrors whether it succeeded.
            bool localOk = SafirLicense.StartTrialLocal(fullName, email, phone, "TelraTia");
            return new SafirApiPingResult(localOk, deviceId, localOk ? "Lokal 15 gun deneme basladi." : "Kayit bilgileri gecersiz.", localOk);
        }
    }

    public async System.Threading.Tasks.Task<SafirApiPingResult> ActivateKeyAsync(string licenseKey, string appVersion)
    {
        string deviceId = SafirLicense.GetDeviceId();
        // An invalid key is rejected locally before any network call is made.
        bool localOk = SafirLicense.ActivateLocal(licenseKey, "TelraTia");
        if (!localOk)
            return new SafirApiPingResult(false, deviceId, "Lisans anahtari gecersiz.");

        var register = await RegisterAndVerifyAsync(appVersion);
        // This is read after RegisterAndVerifyAsync because that call may have cleared the local
        // activation on a remote disable.
        bool licenseActive = SafirLicense.HasUsableLicense("TelraTia");

        // When the API is offline, the result still reports Connected true with an active license,
        // based on the local activation alone.
        return register.Connected
            ? register with
            {
                LicenseActive = register.LicenseActive || licenseActive,
                Status = licenseActive && !register.LicenseActive ? "Lokal lisans aktif, API eslesmesi bekliyor." : register.Status
            }
            : new SafirApiPingResult(true, deviceId, "Lokal lisans aktif, API offline.", true);
    }

    private static string LoadBaseUrl()
    {
        string configPath = Path.Combine(AppContext.BaseDirectory, "safir-api.json");
        if (File.Exists(configPath))
        {
            try
            {
                var config = JsonSerializer.Deserialize<ApiConfig>(File.ReadAllText(configPath));
                if (!string.IsNullOrWhiteSpace(config?.BaseUrl))
                    return config.BaseUrl.TrimEnd('/');
            }
            catch
            {
            }
        }

        // Also reached when the file is missing, unreadable or malformed, or when it has a blank
        // BaseUrl.
        return "http://127.0.0.1:5088";
    }

    /// <summary>
    /// Shape of safir-api.json; the default deserializer matches the property name "BaseUrl"
    /// case-sensitively.
    /// </summary>
    private sealed class ApiConfig
    {
        public string BaseUrl { get; set; } = "";
    }
}
