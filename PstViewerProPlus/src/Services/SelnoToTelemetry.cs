/*
 * Opens an install or uninstall web page in the default browser, passing a token that carries the
 * machine id, product id and version. The token is built by XORing the UTF-8 text
 * 'machine|product|version' with a repeating key and encoding the bytes as URL-safe Base64, so it
 * can go straight after the '?' in the address.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace PstViewer.Services
{
    internal static class SelnoToTelemetry
    {
        private const string SecretKey = "TELEMETRY_KEY_PLACEHOLDER";
        private const string BaseUrl = "https://crm.vendor.example";
        private const string ProductId = "free-pst-viewer";

        public static void OpenInstallPage()
        {
            OpenPage("install");
        }

        public static void OpenUninstallPage()
        {
            OpenPage("uninstall");
        }

        private static void OpenPage(string eventName)
        {
            var machineId = LicenseService.GetMachineId();
            var version = GetProductVersion();
            var token = GenerateShortToken(machineId, ProductId, version);

            var url = $"{BaseUrl}/{eventName}?{token}";

            // UseShellExecute hands the address to the shell, which opens it in the registered
            // browser; a failure there throws to the caller.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        internal static string GenerateShortToken(string machineToken, string productId, string version)
        {
            // A blank machine id is replaced by 16 random hex characters, so that part is never
            // empty but differs on every call.
            if (string.IsNullOrWhiteSpace(machineToken))
                machineToken = Guid.NewGuid().ToString("N").Substring(0, 16);

            string plain = machineToken.Trim() + "|" + productId.Trim() + "|" + version.Trim();

            byte[] plainBytes = Encoding.UTF8.GetBytes(plain);
            byte[] keyBytes = Encoding.UTF8.GetBytes(SecretKey);

            byte[] xorBytes = new byte[plainBytes.Length];
            // Key bytes repeat by index modulo key length: with a 10-byte key, plain byte 10 uses
            // key byte 0 again, and the output is as long as the input.
            for (int i = 0; i < plainBytes.Length; i++)
            {
                xorBytes[i] = (byte)(plainBytes[i] ^ keyBytes[i % keyBytes.Length]);
            }

            // Base64 '+' and '/' become '-' and '_' and the trailing '=' padding is dropped, so
            // the token needs no escaping in a query.
            return Convert.ToBase64String(xorBytes)
                .Replace("+", "-")
                .Replace("/", "_")
                .TrimEnd('=');
        }

        private static string GetProductVersion()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return version != null
                ? version.Major + "." + version.Minor + "." + version.Build
                : "3.0.0";
        }
    }
}
