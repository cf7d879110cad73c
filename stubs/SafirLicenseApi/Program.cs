// Stand-in for the maker's licence API, which can't be had. As a licence server it always refuses:
// devices register, verification never finds an active licence, and no licence or trial is created.
// Start: dotnet run --project stubs/SafirLicenseApi --urls http://localhost:5088
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Safir.Shared;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/devices/register", (DeviceRegistrationRequest request) => Results.Ok());

app.MapPost("/api/licenses/verify", (DeviceRegistrationRequest request) =>
    new LicenseVerificationResponse(false, false, "", null, "cihaz icin aktif lisans yok (" + request.DeviceId + ")"));

app.MapPost("/api/licenses", (CreateLicenseRequest request) => Results.StatusCode(StatusCodes.Status403Forbidden));

app.Run();
