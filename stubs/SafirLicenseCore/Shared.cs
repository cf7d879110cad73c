// Stand-in for the maker's shared licence API contracts (part of its licence library, which can't be had).
using System;

namespace Safir.Shared;

public sealed record DeviceRegistrationRequest(string DeviceId, string AppName, string AppVersion, string MachineName, string OsDescription, string DeviceIdScheme);

public sealed record CreateLicenseRequest(string CustomerKey, string FullName, string Email, string Phone, string DeviceId, int MaxDevices, int Days, string LicenseModel);

public sealed record LicenseVerificationResponse(bool LicenseActive, bool RemoteDisabled, string LicenseModel, DateTime? ExpiresAt, string Status);
