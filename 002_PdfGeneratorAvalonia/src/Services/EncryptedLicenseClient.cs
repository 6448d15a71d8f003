/*
 * Sends a licence check to a server and reads its answer, with both directions wrapped in AES-GCM
 * envelopes under one shared 32-byte key. CheckAsync refuses non-HTTPS endpoints, encrypts the
 * request fields with Encrypt, posts the envelope as JSON and passes the reply body to
 * DecryptResponse. Decrypt checks the version and timestamp, then authenticates and decrypts.
 * Because the version, timestamp and nonce are bound into the authenticated data, changing any of
 * them makes decryption fail, and every malformed reply surfaces as a CryptographicException.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PdfGeneratorAvalonia.Services
{
    public sealed class EncryptedLicenseClient
    {
        private const int ApiVersion = 1;

        private readonly HttpClient _http;
        private readonly byte[] _key;

        /// <summary>
        /// The secret must be Base64 for exactly 32 bytes, which gives AES-256. Invalid Base64
        /// throws FormatException before the length check runs.
        /// </summary>
        public EncryptedLicenseClient(HttpClient http, string base64Secret)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
            _key = Convert.FromBase64String(base64Secret);
            if (_key.Length != 32)
            {
                throw new ArgumentException("The license encryption key must be 32 bytes.", nameof(base64Secret));
            }
        }

        public async Task<LicenseResponse> CheckAsync(
            Uri endpoint,
            string licenseKey,
            string productCode,
            string machineId,
            string machineName,
            string version,
            CancellationToken cancellationToken = default)
        {
            // IsAbsoluteUri is tested first because reading Scheme on a relative Uri throws.
            if (!endpoint.IsAbsoluteUri || !string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The license server must use HTTPS.");
            }
            var envelope = Encrypt(new
            {
                license_key = licenseKey,
                product_code = productCode,
                machine_id = machineId,
                machine_name = machineName,
                version
            });
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(envelope))
            };
            request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var responseBody = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            // Status 500 and above throws with the status code attached. Other statuses, including
            // 4xx, still go through decryption, so a refusal must arrive as an encrypted
            // LicenseResponse or it ends in a CryptographicException.
            if ((int)response.StatusCode >= 500)
            {
                throw new HttpRequestException(
                    "The license server is unavailable.",
                    null,
                    response.StatusCode);
            }
            return DecryptResponse(responseBody);
        }

        /// <summary>
        /// Turns JSON, Base64 and argument errors into CryptographicException so callers handle one
        /// failure type. Errors already of that type, such as a failed tag check, pass through
        /// unchanged.
        /// </summary>
        private LicenseResponse DecryptResponse(byte[] responseBody)
        {
            try
            {
                var envelope = JsonSerializer.Deserialize<EncryptedEnvelope>(responseBody)
                    ?? throw new CryptographicException("Invalid encrypted response.");
                return Decrypt<LicenseResponse>(envelope);
            }
            catch (Exception ex) when (ex is JsonException or FormatException or ArgumentException)
            {
                throw new CryptographicException("Invalid encrypted response.", ex);
            }
        }

        private EncryptedEnvelope Encrypt<T>(T payload)
        {
            // The hex nonce string goes only into the authenticated data and the envelope. The
            // separate 12 random bytes are the AES-GCM IV, so each call encrypts under its own
            // freshly drawn IV.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var nonceBytes = RandomNumberGenerator.GetBytes(12);
            var plainText = JsonSerializer.SerializeToUtf8Bytes(payload);
            var cipherText = new byte[plainText.Length];
            var tag = new byte[16];
            var aad = Encoding.UTF8.GetBytes(BuildAad(ApiVersion, timestamp, nonce));
            using var aes = new AesGcm(_key, 16);
            aes.Encrypt(nonceBytes, plainText, cipherText, tag, aad);
            return new EncryptedEnvelope
            {
                Version = ApiVersion,
                Timestamp = timestamp,
                Nonce = nonce,
                Iv = Convert.ToBase64String(nonceBytes),
                Data = Convert.ToBase64String(cipherText),
                Tag = Convert.ToBase64String(tag)
            };
        }

        private T Decrypt<T>(EncryptedEnvelope envelope)
        {
            // Replies whose timestamp is more than 300 seconds from the local clock, in either
            // direction, are refused. With now at 1000, timestamps from 700 to 1300 pass and 699
            // fails, so clock skew beyond five minutes breaks every check.
            if (envelope.Version != ApiVersion ||
                Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - envelope.Timestamp) > 300)
            {
                throw new CryptographicException("Encrypted response metadata is invalid.");
            }
            var nonceBytes = Convert.FromBase64String(envelope.Iv);
            var cipherText = Convert.FromBase64String(envelope.Data);
            var tag = Convert.FromBase64String(envelope.Tag);
            if (nonceBytes.Length != 12 || tag.Length != 16 || cipherText.Length == 0)
            {
                throw new CryptographicException("Encrypted response fields are invalid.");
            }
            var plainText = new byte[cipherText.Length];
            var aad = Encoding.UTF8.GetBytes(BuildAad(envelope.Version, envelope.Timestamp, envelope.Nonce));
            using var aes = new AesGcm(_key, 16);
            // Throws a CryptographicException when the tag does not match the ciphertext, key and
            // rebuilt authenticated data, so the plaintext is never parsed in that case.
            aes.Decrypt(nonceBytes, cipherText, tag, plainText, aad);
            return JsonSerializer.Deserialize<T>(plainText)
                ?? throw new CryptographicException("Decrypted response is empty.");
        }

        /// <summary>
        /// Joins the fields with pipes: version 1, timestamp 1000 and nonce "ab" give "1|1000|ab".
        /// Encrypt and Decrypt, and the server, must build this string byte for byte alike.
        /// </summary>
        private static string BuildAad(int version, long timestamp, string nonce) =>
            $"{version}|{timestamp}|{nonce}";

        private sealed class EncryptedEnvelope
        {
            [JsonPropertyName("v")] public int Version { get; set; }
            [JsonPropertyName("ts")] public long Timestamp { get; set; }
            [JsonPropertyName("nonce")] public string Nonce { get; set; } = "";
            [JsonPropertyName("iv")] public string Iv { get; set; } = "";
            [JsonPropertyName("data")] public string Data { get; set; } = "";
            [JsonPropertyName("tag")] public string Tag { get; set; } = "";
        }
    }

    /// <summary>
    /// Decrypted licence answer mapped from the server's snake_case JSON. Expiry and server time
    /// stay as strings and are not parsed here.
    /// </summary>
    public sealed class LicenseResponse
    {
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("active")] public bool Active { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("product")] public string? Product { get; set; }
        [JsonPropertyName("expires")] public string? Expires { get; set; }
        [JsonPropertyName("server_time")] public string? ServerTime { get; set; }
    }
}
