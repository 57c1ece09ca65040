using System;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BravoTra.Diagnostics;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace SomedayDesk.Licensing;

/// <summary>
/// A copy bought from the shop, per PC: removes Someday Desk's own ads.
///
/// The shop signs this PC's id with its private key; this checks the signature with the public key
/// compiled in below, and that the device the file names is this one.
/// </summary>
internal sealed class AppLicence
{
    public const string BuyUrl = "https://store.example/somedaydesk/buy/";
    public const string FindKeyUrl = "https://store.example/somedaydesk/key/";
    public static readonly bool ShopOpen = false;

    /// <summary>This PC's id, hashed: this file records it, so it shouldn't spell it out in the open.</summary>
    public static string DeviceId { get; } = MakeDeviceId();

    private const string DefaultService = "https://store.example/somedaydesk/api/activate";
    /// <summary>
    /// Caps each reply at 64 KiB (65,536 bytes). A larger body makes the read throw
    /// HttpRequestException, which is handled like an unreachable shop.
    /// </summary>
    private const int MostBytes = 64 * 1024;
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Replies match the records' property names whatever their case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The public half of the shop's signing key (the private half never leaves the shop). Safe to publish.</summary>
    private const string PublicKey = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAyEomAtA7kkn6AQ6clQjC
2eRChTjhavyrBIMJ7kxwFLq6mKoj/NDf2sHAgSwNjjiBw6ZtqrblOiF2dFGZy3cd
Kd4nBpyloCjB59VHVpaPgZYXJk4pjJsM4QnwxQaoqTcMN3BLZODzO8dDvVsa1QFC
wf1D3JwD2HVEq4ko4NRqumZNIQtSskHOwyf16OlQurylnNvsihIM5VOj+Yn/zRlb
1NOJT1p9t1B2Q45QxjxBwnVHSLp5pJRZ19zgXSu2rwUTrae2FxDqGpP2iHKmymdT
f1cwb6PTlylugUXtmLjN5H+3Zoi2akU3I+sJXIN5U+329g+/JwYZnNFHuDO3XpMn
3ekn3KVOduGAgqNnjmJ3pnAy99ymKckvg1zkL5B7C8hO0qz79rqg614FZgmHmk7O
oN1pSF12lbuS/xWAmydrxra2OQvz1SnMmP0TMuPNXtIRm9y9PKDNFBAQb40AfofD
+P0NS1zG1DVHFQQAUH4d1i1xVPRv2/gondd6z4KDLVwRAgMBAAE=
-----END PUBLIC KEY-----
""";

    private readonly string _licencePath;
    private readonly string _noticePath;
    private readonly string _activateUrl;
    private readonly string _checkUrl;

    public AppLicence(string? folder = null, string? service = null)
    {
        folder ??= Settings.DataFolder;
        _licencePath = Path.Combine(folder, "licence.json");
        _noticePath = Path.Combine(folder, "licence-notice.txt");
        _activateUrl = service ?? DefaultService;
        // Every "activate" in the address becomes "check", so the default .../api/activate becomes
        // .../api/check.
        _checkUrl = _activateUrl.Replace("activate", "check");
    }

    /// <summary>
    /// Has this copy been bought for? A file that doesn't check out, or that names another PC, is
    /// ignored rather than reported: either way the ads stay, which is all the difference made.
    /// </summary>
    public bool IsOwned
    {
        get
        {
            LicenceFile? licence = Read();
            // Read gives null for a missing, unreadable or malformed file, so all of those count
            // as not owned.
            return licence != null && Verifies(licence, DeviceId);
        }
    }

    /// <summary>
    /// These property names are the JSON names of the stored file, so renaming one stops existing
    /// files from verifying.
    /// </summary>
    private sealed record LicenceFile(string Device, string Purchase, string Issued, string Signature);
    private sealed record ActivateReply(bool Ok, string? Message, LicenceFile? Licence);
    private sealed record CheckReply(bool Ok, bool Active, string? Reason, string? Message);

    /// <summary>
    /// Set when the stored key can no longer be honoured: the shop was reached and said the key is no
    /// longer active on this PC. Null otherwise.
    /// </summary>
    public string? Notice
    {
        get
        {
            // Read from disk each time, so a notice outlasts restarts until a successful
            // activation deletes it.
            try { return File.Exists(_noticePath) ? File.ReadAllText(_noticePath) : null; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
    }

    /// <summary>Send the key to the shop, and keep the signed licence it answers with if it checks out.</summary>
    public async Task<ActivationResult> ActivateAsync(string key)
    {
        try
        {
            using HttpClient http = new() { Timeout = ServiceTimeout, MaxResponseContentBufferSize = MostBytes };
            // Trimmed so whitespace pasted around a key is not sent.
            string body = JsonSerializer.Serialize(new { Key = key.Trim(), Device = DeviceId, DeviceName = Environment.MachineName });
            using StringContent content = new(body, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await http.PostAsync(_activateUrl, content);
            // The body is read whatever the status code, so the shop's refusal message can still
            // be shown.
            ActivateReply? reply = JsonSerializer.Deserialize<ActivateReply>(await response.Content.ReadAsStringAsync(), Json);
            AppLog.Info($"Activating a key: the shop answered {(int)response.StatusCode}, {(reply == null ? "unreadable" : reply.Ok ? "ok" : "refused")}");
            if (reply == null) return new ActivationResult(false, "The shop's answer couldn't be read. Try again in a few minutes.");
            if (!reply.Ok) return new ActivationResult(false, reply.Message ?? "That key couldn't be activated.");
            // Checked before saving, so only a licence signed for this PC ever reaches the disk.
            if (reply.Licence == null || !Verifies(reply.Licence, DeviceId))
                return new ActivationResult(false, "The shop's answer couldn't be verified. Make sure SomedayDesk is up to date.");

            // The data folder may not exist yet on a first activation.
            Directory.CreateDirectory(Path.GetDirectoryName(_licencePath)!);
            await File.WriteAllTextAsync(_licencePath, JsonSerializer.Serialize(reply.Licence));
            Delete(_noticePath);
            return new ActivationResult(true, reply.Message ?? "The ads are gone. Thank you!");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Activating a key: the shop couldn't be reached", ex);
            return new ActivationResult(false, "The shop couldn't be reached. Check your connection and try again.");
        }
    }

    /// <summary>
    /// Ask the shop whether the stored licence is still active. True or false when it answered,
    /// null when there was nothing to ask about or no usable answer. A licence it no longer honours
    /// is removed, and its message kept as the notice.
    /// </summary>
    public async Task<bool?> CheckInAsync()
    {
        LicenceFile? licence = Read();
        // Only a licence that verifies here is sent to the shop.
        if (licence == null || !Verifies(licence, DeviceId)) return null;
        try
        {
            using HttpClient http = new() { Timeout = ServiceTimeout, MaxResponseContentBufferSize = MostBytes };
            using StringContent content = new(JsonSerializer.Serialize(licence), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await http.PostAsync(_checkUrl, content);
            CheckReply? reply = JsonSerializer.Deserialize<CheckReply>(await response.Content.ReadAsStringAsync(), Json);
            // No answer, or one not marked Ok, leaves the licence in place, so an unreachable shop
            // never brings the ads back.
            if (reply == null || !reply.Ok) return null;
            if (reply.Active) return true;
            // The notice is written before the licence is deleted. If that write fails, the
            // exception is caught and the licence stays.
            await File.WriteAllTextAsync(_noticePath, reply.Message ?? "This key is no longer on this PC.");
            Delete(_licencePath);
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// This PC's id, as a hash: the registry's MachineGuid if it can be read, else the machine's
    /// name. Hashed so the bought file never spells out the name or GUID it was sold to.
    /// </summary>
    private static string MakeDeviceId()
    {
        string? name = null;
        // Registry64 reads the 64-bit key even from a 32-bit process, so both builds derive the
        // same id. Any failure falls back to the machine name.
        try
        {
            using RegistryKey? root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? cryptography = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            name = cryptography?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or PlatformNotSupportedException) { }
        // The prefix makes the hash specific to this app. The first 16 of SHA-256's 32 bytes give
        // 32 lowercase hex characters. Without MachineGuid, renaming the PC changes the id and the
        // stored licence stops matching.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("somedaydesk:" + (name ?? Environment.MachineName))).AsSpan(0, 16)).ToLowerInvariant();
    }

    /// <summary>What the shop signs for one device: one line per fact.</summary>
    private static string SignedText(LicenceFile l)
        => $"somedaydesk-licence-v1\ndevice={l.Device}\npurchase={l.Purchase}\nissued={l.Issued}\n";

    private static bool Verifies(LicenceFile licence, string device)
    {
        // A licence naming another PC is refused before any RSA work.
        if (licence.Device != device) return false;
        try
        {
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(PublicKey);
            // These bytes must equal what the shop signed, including field order, the "\n" endings
            // and the v1 header line, or every valid licence fails. A malformed signature returns
            // false rather than throwing.
            return rsa.VerifyData(Encoding.UTF8.GetBytes(SignedText(licence)),
                Convert.FromBase64String(licence.Signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException) { return false; }
    }

    private LicenceFile? Read()
    {
        try { return File.Exists(_licencePath) ? JsonSerializer.Deserialize<LicenceFile>(File.ReadAllText(_licencePath), Json) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static void Delete(string path)
    {
        // File.Delete does not throw for a missing file. Lock and permission failures are ignored.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
