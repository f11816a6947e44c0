/*
 * Holds the current activation and decides whether paid features are unlocked, using
 * LicenseService for the network calls and the stored file. The constructor only loads the file,
 * and a run stays unconfirmed until ActivateAsync succeeds or ValidateStoredActivationAsync gets
 * an accepted reply. Both turn the server's licence record into a stored activation with ToStored
 * and check it with IsUsable before saving it. Every change of Activation goes through
 * SetActivation, so StateChanged listeners see it.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using PstViewer.Models;

namespace PstViewer.Services
{
    public sealed class LicenseActivationResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public StoredLicenseActivation? Activation { get; set; }
    }

    /// <summary>
    /// The program's licence state. Enforcement is always on: paid features need an activation
    /// the licence server has confirmed in this run; the stored copy is re-validated at start-up.
    /// </summary>
    public sealed class LicenseStateService
    {
        /// <summary>
        /// Set only after a usable server reply and cleared when validation refuses the stored
        /// copy; it is never saved, so each run begins false.
        /// </summary>
        private bool _serverConfirmed;

        public LicenseStateService()
        {
            Activation = LicenseService.LoadStoredActivation();
        }

        public event EventHandler? StateChanged;

        public StoredLicenseActivation? Activation { get; private set; }

        public bool IsEnforcementEnabled => LicenseEnforcement.IsEnabled;

        /// <summary>
        /// A stored file alone never activates: the server must have confirmed the activation in
        /// this run, by ActivateAsync or ValidateStoredActivationAsync.
        /// </summary>
        public bool IsActivated => _serverConfirmed && Activation != null && IsUsable(Activation);

        public bool CanUsePaidFeatures => IsActivated;

        public async Task<LicenseActivationResult> ActivateAsync(string licenseKey)
        {
            // A blank key fails here, before any network call.
            if (string.IsNullOrWhiteSpace(licenseKey))
                return new LicenseActivationResult { Message = "Enter an activation key." };

            // The version falls back to this assembly when there is no entry assembly, and to
            // 0.0.0 when the assembly has no version.
            var request = new LicenseActivationRequest
            {
                LicenseKey = licenseKey.Trim(),
                Product = LicenseService.ProductId,
                MacAddress = LicenseService.GetMachineId(),
                AppVersion = (Assembly.GetEntryAssembly() ?? typeof(LicenseStateService).Assembly).GetName().Version?.ToString() ?? "0.0.0"
            };
            LicenseApiResponse response;
            // Only transport failures and timeouts become a failure result; anything else,
            // including an error while saving below, reaches the caller.
            try
            {
                response = await LicenseService.ActivateAsync(request);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new LicenseActivationResult { Message = "The licence server could not be reached: " + ex.Message };
            }

            var activation = response.Success && response.License != null
                ? ToStored(response.License, request.LicenseKey, request.MacAddress)
                : null;
            // Three cases fail: a refusal, a reply without a licence record, or a record that is
            // not active or has already expired. Each returns the server's message, or a default
            // one if it sent none, and nothing is saved.
            if (activation == null || !IsUsable(activation))
            {
                return new LicenseActivationResult
                {
                    Message = string.IsNullOrWhiteSpace(response.Message) ? "Invalid activation key." : response.Message
                };
            }

            // Saving comes before the flag and the event, so if the write throws, nothing is
            // marked as activated.
            LicenseService.SaveStoredActivation(activation);
            _serverConfirmed = true;
            SetActivation(activation);
            return new LicenseActivationResult { Success = true, Activation = activation, Message = response.Message };
        }

        /// <summary>
        /// Re-checks the stored activation. A refusal from the server removes it; an unreachable
        /// server or an HTTP error without a reply throws and leaves it as it is.
        /// </summary>
        public async Task ValidateStoredActivationAsync()
        {
            var stored = Activation;
            if (stored == null) return;

            // Exceptions from the request are not caught here. The current machine id is sent,
            // while the rebuilt record keeps the device address stored at activation.
            var response = await LicenseService.ValidateAsync(new LicenseValidationRequest
            {
                LicenseKey = stored.LicenseKey,
                Product = LicenseService.ProductId,
                MacAddress = LicenseService.GetMachineId()
            });

            var refreshed = response.Success && response.License != null
                ? ToStored(response.License, stored.LicenseKey, stored.DeviceAddress)
                : null;
            if (refreshed != null && IsUsable(refreshed))
            {
                LicenseService.SaveStoredActivation(refreshed);
                _serverConfirmed = true;
                SetActivation(refreshed);
            }
            else
            {
                // Any reply that is not a usable licence removes the file and clears the
                // confirmation, so paid features lock for the rest of the run.
                LicenseService.DeleteStoredActivation();
                _serverConfirmed = false;
                SetActivation(null);
            }
        }

        private void SetActivation(StoredLicenseActivation? activation)
        {
            Activation = activation;
            // Raised on every call, even when the value is unchanged.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Status must be active in any letter case, and a null ExpiresAt counts as no expiry.
        /// IsActivated calls this on every read, so a licence that expires during a run stops
        /// counting as activated.
        /// </summary>
        private static bool IsUsable(StoredLicenseActivation a)
            => string.Equals(a.Status, "active", StringComparison.OrdinalIgnoreCase)
               && (a.ExpiresAt == null || a.ExpiresAt > DateTimeOffset.UtcNow);

        private static StoredLicenseActivation ToStored(LicenseInfo info, string key, string deviceAddress)
        {
            // One timestamp fills both validation fields so they always agree.
            var now = DateTimeOffset.UtcNow;
            // A blank key or product id from the server falls back to the requested one. An expiry
            // string without an offset is read as UTC, and a missing or unparseable one becomes
            // null, which IsUsable treats as no expiry.
            return new StoredLicenseActivation
            {
                LicenseKey = string.IsNullOrWhiteSpace(info.LicenseKey) ? key : info.LicenseKey,
                LicenseName = info.LicenseName,
                LicenseType = info.LicenseType,
                ProductSlug = string.IsNullOrWhiteSpace(info.ProductId) ? LicenseService.ProductId : info.ProductId,
                Status = info.Status,
                DeviceAddress = deviceAddress,
                ActivationCount = info.ActivationCount,
                DeviceLimit = info.MaxDevices,
                ExpiresAt = DateTimeOffset.TryParse(info.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expires)
                    ? expires : (DateTimeOffset?)null,
                ServerValidatedAtUnixSeconds = now.ToUnixTimeSeconds(),
                LastVerifiedAtUtc = now
            };
        }
    }
}
