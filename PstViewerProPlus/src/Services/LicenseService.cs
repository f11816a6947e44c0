/*
 * Sends activation and validation requests as JSON to a licence server and keeps the last accepted
 * activation as a JSON file on disk. ServerAddress is worked out again on every call. PostAsync
 * joins it with a relative endpoint name and decides whether the reply is an answer or an error.
 * GetMachineId gives the device id that callers put in their requests. The load, save and delete
 * methods all use StorePath, so each reads the file the others wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PstViewer.Models;

namespace PstViewer.Services
{
    /// <summary>
    /// Talks to the licence server (POST {base}activate and {base}validate, JSON shapes in
    /// Models/LicenseValidationModels.cs) and keeps the stored activation in the user's local
    /// app-data folder. The base address is a placeholder unless PSTVIEWER_LICENSE_SERVER is set.
    /// </summary>
    public static class LicenseService
    {
        public const string ServerEnvironmentVariable = "PSTVIEWER_LICENSE_SERVER";
        public const string DefaultServerAddress = "https://licensing.vendor.example/api/license/";
        public const string ProductId = "free-pst-viewer";

        /// <summary>
        /// One client is shared by every request; a request that runs past the 20-second timeout
        /// ends in a TaskCanceledException, not an HttpRequestException.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public static Uri ServerAddress
        {
            get
            {
                string? configured = Environment.GetEnvironmentVariable(ServerEnvironmentVariable);
                string address = string.IsNullOrWhiteSpace(configured) ? DefaultServerAddress : configured.Trim();
                // The trailing slash matters for relative resolution: with base .../api/license
                // the path activate would replace the last segment and give .../api/activate,
                // while .../api/license/ gives .../api/license/activate.
                return new Uri(address.EndsWith("/", StringComparison.Ordinal) ? address : address + "/");
            }
        }

        public static string StorePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelnoTo", "PstViewer", "license.json");

        /// <summary>The MAC address of the first active non-loopback interface, or "" if none.</summary>
        public static string GetMachineId()
        {
            try
            {
                // Interfaces that are up sort first because descending order puts true before
                // false. Ties are broken by Id, so the choice stays the same between runs. Empty
                // and all-zero addresses are skipped.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                             && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .OrderByDescending(n => n.OperationalStatus == OperationalStatus.Up)
                    .ThenBy(n => n.Id, StringComparer.Ordinal)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .FirstOrDefault(a => a.Length > 0 && a.Any(c => c != '0')) ?? string.Empty;
            }
            catch (Exception)
            {
                // Any failure while listing interfaces gives an empty id, so callers always get a
                // string.
                return string.Empty;
            }
        }

        public static Task<LicenseApiResponse> ActivateAsync(LicenseActivationRequest request, CancellationToken cancellationToken = default)
            => PostAsync("activate", request, cancellationToken);

        public static Task<LicenseApiResponse> ValidateAsync(LicenseValidationRequest request, CancellationToken cancellationToken = default)
            => PostAsync("validate", request, cancellationToken);

        /// <summary>
        /// A JSON reply becomes the response (a refusal may come with an error status); no server,
        /// a timeout or a reply without a body throws.
        /// </summary>
        private static async Task<LicenseApiResponse> PostAsync<T>(string path, T request, CancellationToken cancellationToken)
        {
            // A non-success status does not throw here; the body is still read so the server's own
            // refusal message can reach the caller.
            using var response = await Http.PostAsJsonAsync(new Uri(ServerAddress, path), request, cancellationToken);
            LicenseApiResponse? body = null;
            try
            {
                body = await response.Content.ReadFromJsonAsync<LicenseApiResponse>(cancellationToken);
            }
            catch (JsonException)
            {
            }
            // Two kinds of reply are kept: any parsable body under a success status, and a body
            // reporting Success false under an error status. A body claiming success under an
            // error status, or a malformed body, falls through to the exception.
            if (body != null && (response.IsSuccessStatusCode || !body.Success)) return body;
            throw new HttpRequestException($"The licence server answered HTTP {(int)response.StatusCode} without a usable reply.");
        }

        public static StoredLicenseActivation? LoadStoredActivation()
        {
            try
            {
                // A missing, unreadable or malformed file all give null, so callers treat each as
                // having no stored activation.
                return File.Exists(StorePath)
                    ? JsonSerializer.Deserialize<StoredLicenseActivation>(File.ReadAllText(StorePath))
                    : null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                return null;
            }
        }

        public static void SaveStoredActivation(StoredLicenseActivation activation)
        {
            // Creates the folder chain on the first save; the file is overwritten as a whole, and
            // write errors reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(activation, new JsonSerializerOptions { WriteIndented = true }));
        }

        public static void DeleteStoredActivation()
        {
            if (File.Exists(StorePath)) File.Delete(StorePath);
        }
    }
}
