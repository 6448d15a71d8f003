/*
 * Checks licence keys with the licence server through EncryptedLicenseClient. The shared secret
 * comes from LicenseEncryptionProvider and the server address from the LicenseServerUrl setting.
 * A key that the server accepts is stored in the settings and checked again at the next start.
 * Every failure ends as an inactive response carrying its message, because neither caller catches.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using StudentExamStudio.Services;

namespace PdfGeneratorAvalonia.Services
{
    public sealed class LicenseService
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

        public async Task<bool> ValidateStoredLicenseAsync(string productCode)
        {
            var storedKey = AppSettings.Load().LicenseKey;
            if (string.IsNullOrWhiteSpace(storedKey)) return false;
            return (await CheckLicenseAsync(storedKey, productCode)).Active;
        }

        public async Task<LicenseResponse> CheckLicenseAsync(string licenseKey, string productCode)
        {
            try
            {
                var client = new EncryptedLicenseClient(Http, new LicenseEncryptionProvider().GetRequiredKey());
                var settings = AppSettings.Load();
                if (!Uri.TryCreate(settings.LicenseServerUrl, UriKind.Absolute, out var endpoint))
                {
                    throw new InvalidOperationException("The license server address is not configured.");
                }
                var machineId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
                var version = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "1.0.0";
                var response = await client.CheckAsync(endpoint, licenseKey.Trim(), productCode, machineId, Environment.MachineName, version);
                if (response.Active && settings.LicenseKey != licenseKey)
                {
                    settings.LicenseKey = licenseKey;
                    settings.Save();
                }
                return response;
            }
            catch (Exception ex)
            {
                AppLog.Warning("license.check_failed", ex.Message, ex);
                return new LicenseResponse { Status = "error", Active = false, Message = ex.Message };
            }
        }
    }
}
