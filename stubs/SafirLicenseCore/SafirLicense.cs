// Stand-in for the maker's local licence library, which can't be had.
// It always refuses: no key, trial, date, file or setting unlocks it.
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SafirLicenseCore;

public static class SafirLicense
{
    public static string GetDeviceId()
    {
        string machine = Environment.MachineName + "|" + Environment.UserName + "|" + RuntimeInformation.OSDescription;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machine)));
    }

    public static bool HasUsableLicense(string appName) => false;

    public static bool ActivateLocal(string licenseKey, string appName) => false;

    public static bool StartTrialLocal(string fullName, string email, string phone, string appName) => false;

    // Start-up goes on to the window, which shows its own locked License screen.
    public static void ValidateLicenseAtStartup(string appName, string appVersion)
    {
    }

    public static void ClearLocalActivation(string appName)
    {
    }

    public static void SyncDashboardLicense(string appName, string licenseModel, DateTime? expiresAt)
    {
    }
}
