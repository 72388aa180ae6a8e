/*
 * Keeps one product license per computer. The constructor fixes a license file path under the
 * roaming application-data folder, a hashed machine id and an HTTP client with a 10-second
 * timeout. Load reads and checks the stored file, and the online methods post JSON to the
 * activate, validate, associate-device and deactivate endpoints. Accepted replies update the
 * single in-memory _license, and SaveLicense then writes it back to disk. IsMachineActive,
 * IsDeviceAssociated and GetStatusMessage read only that in-memory copy, so Load or a successful
 * activation must run first or they report that there is no license.
 */
using System.Net.Http.Json;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VelbeLia;

internal sealed class LicenseManager
{
    /// <summary>
    /// Written into every saved license and compared ordinally in Load and IsMachineActive, so a
    /// file carrying any other product value is ignored.
    /// </summary>
    private const string ProductId = "ma3-encoders";
    private const string LicenseServerBaseUrl = "https://licenses.example";

    private readonly string _licensePath;
    private readonly HttpClient _http;
    /// <summary>
    /// Computed once per instance and compared case-insensitively with the stored MachineId, so a
    /// license file copied from another computer fails the check.
    /// </summary>
    private readonly string _machineId;

    /// <summary>
    /// Null means no usable license. Load and ActivateOnlineAsync set it, and DeactivateLocal
    /// clears it.
    /// </summary>
    private LicenseFile? _license;

    public string Email => _license?.Email ?? string.Empty;

    public bool HasStoredLicense => _license != null;

    public string MachineId => _machineId;

    public LicenseManager()
    {
        // CreateDirectory does nothing when the folder already exists, so Load and SaveLicense can
        // assume the folder is present.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HotSpot", "StreamDock", "AlnoLia", "licenses");
        Directory.CreateDirectory(dir);

        _licensePath = Path.Combine(dir, "ma3-encoders.lic");
        _machineId = MachineIdentity.GetStableMachineId();

        _http = new HttpClient
        {
            BaseAddress = new Uri(LicenseServerBaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10),
        };
    }

    public void Load()
    {
        try
        {
            // A missing file is the normal unactivated state, so nothing is logged.
            if (!File.Exists(_licensePath))
            {
                _license = null;
                return;
            }

            var json = File.ReadAllText(_licensePath);
            var license = JsonSerializer.Deserialize<LicenseFile>(json);

            // Any blank required field or a machine mismatch discards the license in memory only,
            // and the file stays on disk.
            if (license == null ||
                !string.Equals(license.Product, ProductId, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(license.Token) ||
                string.IsNullOrWhiteSpace(license.Email) ||
                string.IsNullOrWhiteSpace(license.MachineId) ||
                !string.Equals(license.MachineId, _machineId, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Error("Stored license is invalid for this computer.");
                _license = null;
                return;
            }

            // A JSON null for DeviceIds deserializes as a null list, which is replaced before
            // cleanup.
            license.DeviceIds ??= new List<string>();
            // Drops blanks, trims, and keeps the first of case-insensitive duplicates, so [" A1",
            // "a1", ""] becomes ["A1"].
            license.DeviceIds = license.DeviceIds
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            _license = license;
            Logger.Info($"License loaded for {license.Email}, machine={license.MachineId}, devices={license.DeviceIds.Count}");
        }
        catch (Exception ex)
        {
            // Any read or JSON error leaves the plugin unlicensed instead of throwing to the
            // caller.
            Logger.Error("License load failed: " + ex.Message);
            _license = null;
        }
    }

    /// <summary>
    /// Normalizes the inputs, then checks device, email and serial in that order, returning a
    /// failure without any network call. Only a valid reply that carries a token replaces and saves
    /// the license. For example, a serial of " ab 12 cd " is sent as "AB12CD".
    /// </summary>
    public async Task<LicenseActivationResult> ActivateOnlineAsync(string email, string serial, string deviceId)
    {
        email = NormalizeEmail(email);
        serial = NormalizeSerial(serial);
        deviceId = NormalizeDeviceId(deviceId);

        if (string.IsNullOrWhiteSpace(deviceId))
            return new LicenseActivationResult(false, email, "No se detectó un hardware AlnoLia para activar la licencia.", 0, 2);

        // Only a non-empty value containing '@' is required here.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
            return new LicenseActivationResult(false, email, "Ingresá un correo electrónico válido.", 0, 2);

        if (string.IsNullOrWhiteSpace(serial))
            return new LicenseActivationResult(false, email, "Ingresá el serial recibido con la compra.", 0, 2);

        try
        {
            var request = new
            {
                email,
                serial,
                product = ProductId,
                machineId = _machineId,
                deviceId
            };

            using var response = await _http.PostAsJsonAsync("activate", request);
            var content = await response.Content.ReadAsStringAsync();
            // The body is parsed even when the status is not a success, so the server's own
            // message can be shown.
            var result = ParseServerResponse(content);

            // Fails on a non-2xx status, an unparseable body or Valid false. The server message is
            // preferred, with a fallback that shows the HTTP code, and machine counts come from
            // the reply when it parsed.
            if (!response.IsSuccessStatusCode || result == null || !result.Valid)
            {
                var message = result?.Message;
                if (string.IsNullOrWhiteSpace(message))
                    message = $"El servidor rechazó la activación (HTTP {(int)response.StatusCode}).";

                return new LicenseActivationResult(false, email, message, result?.MachinesUsed ?? 0, result?.MaxMachines ?? 2);
            }

            // A valid reply without a token is treated as a failure and nothing is saved.
            if (string.IsNullOrWhiteSpace(result.LicenseToken))
                return new LicenseActivationResult(false, email, "El servidor no devolvió un token de licencia.", 0, 2);

            // Replaces any earlier license outright. The email the server returns wins over the
            // one the user typed.
            _license = new LicenseFile
            {
                Product = ProductId,
                Email = NormalizeEmail(result.Email ?? email),
                MachineId = _machineId,
                Token = result.LicenseToken,
                DeviceIds = NormalizeDeviceList(result.DeviceIds),
                ActivatedAtUtc = DateTime.UtcNow,
                LastValidatedUtc = DateTime.UtcNow,
            };

            // A write error here is caught by the general handler below and reported as a failure,
            // while _license already holds the new license for this session.
            SaveLicense();

            return new LicenseActivationResult(
                true,
                _license.Email,
                "Licencia activada en esta computadora.",
                result.MachinesUsed,
                result.MaxMachines);
        }
        catch (HttpRequestException ex)
        {
            Logger.Error("Activation server unavailable: " + ex.Message);
            return new LicenseActivationResult(false, email, "No se pudo conectar con el servidor de licencias.", 0, 2);
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its 10-second timeout as TaskCanceledException, hence a separate
            // timeout message.
            return new LicenseActivationResult(false, email, "El servidor de licencias tardó demasiado en responder.", 0, 2);
        }
        catch (Exception ex)
        {
            Logger.Error("Online activation failed: " + ex);
            return new LicenseActivationResult(false, email, "No se pudo completar la activación: " + ex.Message, 0, 2);
        }
    }

    /// <summary>
    /// Revalidates the stored token for this machine. A server rejection deletes the local license,
    /// while network errors and timeouts keep it and report offline success.
    /// </summary>
    public async Task<LicenseActivationResult> RefreshOnlineAsync(string? ignoredDeviceId)
    {
        if (_license == null)
            return new LicenseActivationResult(false, string.Empty, "Plugin sin activar.", 0, 2);

        if (!IsMachineActive())
            return new LicenseActivationResult(false, _license.Email, "La licencia local pertenece a otra computadora.", 0, 2);

        try
        {
            var request = new
            {
                token = _license.Token,
                machineId = _machineId
            };

            using var response = await _http.PostAsJsonAsync("validate", request);
            var content = await response.Content.ReadAsStringAsync();
            var result = ParseServerResponse(content);

            if (!response.IsSuccessStatusCode || result == null || !result.Valid)
            {
                // Message defaults to an empty string, so this fallback applies only when the body
                // failed to parse.
                var message = result?.Message ?? "La licencia fue rechazada por el servidor.";
                // Any rejection, including an unparseable body, removes both the in-memory and the
                // on-disk license.
                DeactivateLocal();
                return new LicenseActivationResult(false, string.Empty, message, 0, 2);
            }

            // The merge updates the token, email and device list, and the save then persists them.
            ApplyServerLicenseResponse(result);
            SaveLicense();

            return new LicenseActivationResult(true, _license.Email, "Licencia válida.", 0, 2);
        }
        catch (HttpRequestException ex)
        {
            Logger.Info("License server offline. Local license remains active: " + ex.Message);
            return IsMachineActive()
                ? new LicenseActivationResult(true, _license.Email, "Licencia activa en modo offline.", 0, 2)
                : new LicenseActivationResult(false, _license.Email, "La licencia local no pertenece a esta computadora.", 0, 2);
        }
        catch (TaskCanceledException)
        {
            return IsMachineActive()
                ? new LicenseActivationResult(true, _license.Email, "Licencia activa en modo offline.", 0, 2)
                : new LicenseActivationResult(false, _license.Email, "La licencia local no pertenece a esta computadora.", 0, 2);
        }
        catch (Exception ex)
        {
            Logger.Error("License validation failed: " + ex.Message);
            return IsMachineActive()
                ? new LicenseActivationResult(true, _license.Email, "Licencia activa en modo offline.", 0, 2)
                : new LicenseActivationResult(false, _license.Email, "No se pudo validar la licencia.", 0, 2);
        }
    }

    /// <summary>
    /// Adds a hardware device to the license. An id already in the local list succeeds without a
    /// network call, and a server rejection leaves the stored license unchanged.
    /// </summary>
    public async Task<LicenseActivationResult> AssociateDeviceOnlineAsync(string deviceId)
    {
        deviceId = NormalizeDeviceId(deviceId);

        if (_license == null)
            return new LicenseActivationResult(false, string.Empty, "Primero activá la licencia en esta computadora.", 0, 2);

        if (!IsMachineActive())
            return new LicenseActivationResult(false, _license.Email, "Esta computadora no está autorizada.", 0, 2);

        if (string.IsNullOrWhiteSpace(deviceId))
            return new LicenseActivationResult(false, _license.Email, "No se detectó el AlnoLia que querés asociar.", 0, 2);

        // The comparison runs on the trimmed id and ignores case.
        if (IsDeviceAssociated(deviceId))
            return new LicenseActivationResult(true, _license.Email, "Este AlnoLia ya está asociado.", 0, 2);

        try
        {
            var request = new
            {
                token = _license.Token,
                machineId = _machineId,
                deviceId
            };

            using var response = await _http.PostAsJsonAsync("associate-device", request);
            var content = await response.Content.ReadAsStringAsync();
            var result = ParseServerResponse(content);

            if (!response.IsSuccessStatusCode || result == null || !result.Valid)
            {
                var message = result?.Message ?? $"No se pudo asociar el AlnoLia (HTTP {(int)response.StatusCode}).";
                return new LicenseActivationResult(false, _license.Email, message, 0, 2);
            }

            // The device list is replaced by the server's list, not merged with the local one.
            ApplyServerLicenseResponse(result);
            SaveLicense();
            return new LicenseActivationResult(true, _license.Email, result.Message, 0, 2);
        }
        catch (HttpRequestException)
        {
            return new LicenseActivationResult(false, _license.Email, "Necesitás conexión a Internet para asociar un AlnoLia nuevo.", 0, 2);
        }
        catch (TaskCanceledException)
        {
            return new LicenseActivationResult(false, _license.Email, "El servidor tardó demasiado en responder. Intentá nuevamente con Internet.", 0, 2);
        }
        catch (Exception ex)
        {
            Logger.Error("Associate device failed: " + ex);
            return new LicenseActivationResult(false, _license.Email, "No se pudo asociar el AlnoLia: " + ex.Message, 0, 2);
        }
    }

    /// <summary>
    /// Only the HTTP status decides success here, and the body is read just for an error message.
    /// The local license is deleted only after the server accepts.
    /// </summary>
    public async Task<LicenseActivationResult> DeactivateOnlineAsync(string? ignoredDeviceId)
    {
        if (_license == null)
            return new LicenseActivationResult(false, string.Empty, "No hay una licencia activa en esta computadora.", 0, 2);

        if (!IsMachineActive())
            return new LicenseActivationResult(false, _license.Email, "La licencia local pertenece a otra computadora.", 0, 2);

        try
        {
            var request = new
            {
                token = _license.Token,
                machineId = _machineId
            };

            using var response = await _http.PostAsJsonAsync("deactivate", request);
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                var message = TryReadServerMessage(content) ?? $"El servidor rechazó la desactivación (HTTP {(int)response.StatusCode}).";
                return new LicenseActivationResult(false, _license.Email, message, 0, 2);
            }

            // The email is captured first because DeactivateLocal sets _license to null.
            var email = _license.Email;
            DeactivateLocal();

            return new LicenseActivationResult(
                true,
                email,
                "Licencia desactivada en esta computadora.",
                0,
                2);
        }
        catch (HttpRequestException)
        {
            return new LicenseActivationResult(false, _license.Email, "Necesitás conexión a Internet para desactivar la licencia en esta computadora.", 0, 2);
        }
        catch (TaskCanceledException)
        {
            return new LicenseActivationResult(false, _license.Email, "El servidor tardó demasiado en responder. La licencia continúa activa.", 0, 2);
        }
        catch (Exception ex)
        {
            Logger.Error("Online deactivation failed: " + ex);
            return new LicenseActivationResult(false, _license.Email, "No se pudo desactivar la licencia. La licencia continúa activa.", 0, 2);
        }
    }

    /// <summary>
    /// Repeats the product, machine and token checks from Load against the in-memory license.
    /// </summary>
    public bool IsMachineActive()
    {
        if (_license == null) return false;
        return string.Equals(_license.Product, ProductId, StringComparison.Ordinal) &&
               string.Equals(_license.MachineId, _machineId, StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(_license.Token);
    }

    public bool IsDeviceAssociated(string? deviceId)
    {
        if (!IsMachineActive()) return false;
        deviceId = NormalizeDeviceId(deviceId);
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        // Safe to dereference because IsMachineActive returned true only with a non-null _license.
        return _license!.DeviceIds.Any(x => string.Equals(x, deviceId, StringComparison.OrdinalIgnoreCase));
    }

    public bool IsActiveForDevice(string? deviceId)
    {
        return IsMachineActive() && IsDeviceAssociated(deviceId);
    }

    /// <summary>
    /// The order of checks chooses the message. For example, with a valid license and a null
    /// deviceId, the result is the prompt to connect a device.
    /// </summary>
    public string GetStatusMessage(string? deviceId)
    {
        if (_license == null)
            return "Plugin sin activar.";

        if (!IsMachineActive())
            return "La licencia local pertenece a otra computadora.";

        if (string.IsNullOrWhiteSpace(deviceId))
            return "Conectá un AlnoLia para utilizar el plugin.";

        if (!IsDeviceAssociated(deviceId))
            return "Este AlnoLia todavía no está asociado a tu licencia.";

        return "Licencia activa.";
    }

    /// <summary>
    /// Token and email are overwritten only when the reply carries non-blank values. The device
    /// list is always replaced, so a reply without DeviceIds clears every association.
    /// </summary>
    private void ApplyServerLicenseResponse(LicenseServerResponse result)
    {
        if (_license == null) return;

        if (!string.IsNullOrWhiteSpace(result.LicenseToken))
            _license.Token = result.LicenseToken;

        if (!string.IsNullOrWhiteSpace(result.Email))
            _license.Email = NormalizeEmail(result.Email);

        _license.DeviceIds = NormalizeDeviceList(result.DeviceIds);
        _license.LastValidatedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Memory is cleared before the delete, so the session is unlicensed even if deletion fails. A
    /// file left behind would be read again by the next Load.
    /// </summary>
    private void DeactivateLocal()
    {
        _license = null;

        try
        {
            if (File.Exists(_licensePath))
                File.Delete(_licensePath);
        }
        catch (Exception ex)
        {
            Logger.Error("License delete failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Overwrites the whole file. IO exceptions propagate to the calling method's catch blocks.
    /// </summary>
    private void SaveLicense()
    {
        if (_license == null) return;

        var opts = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(_license, opts);
        File.WriteAllText(_licensePath, json);
    }

    private static LicenseServerResponse? ParseServerResponse(string body)
    {
        try
        {
            // Case-insensitive matching lets camelCase keys such as "licenseToken" fill the
            // PascalCase properties. A body of "null" yields null, and malformed JSON is logged
            // and returns null.
            return JsonSerializer.Deserialize<LicenseServerResponse>(body, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
        }
        catch (Exception ex)
        {
            Logger.Error("License server JSON parse failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads only a top-level string "message". Malformed JSON or any other value kind returns
    /// null.
    /// </summary>
    private static string? TryReadServerMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var message) &&
                message.ValueKind == JsonValueKind.String)
            {
                return message.GetString();
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Applies the same trim, blank removal and case-insensitive de-duplication as Load, and treats
    /// null as empty.
    /// </summary>
    private static List<string> NormalizeDeviceList(IEnumerable<string>? values)
    {
        return (values ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string NormalizeEmail(string? email)
    {
        return (email ?? string.Empty).Trim().ToLowerInvariant();
    }

    private static string NormalizeSerial(string? serial)
    {
        return (serial ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", string.Empty);
    }

    private static string NormalizeDeviceId(string? deviceId)
    {
        return (deviceId ?? string.Empty).Trim();
    }

    /// <summary>
    /// The on-disk shape, written with default PascalCase property names and indented formatting.
    /// </summary>
    private sealed class LicenseFile
    {
        public string Product { get; set; } = ProductId;
        public string Email { get; set; } = string.Empty;
        public string MachineId { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public List<string> DeviceIds { get; set; } = new();
        public DateTime ActivatedAtUtc { get; set; }
        public DateTime LastValidatedUtc { get; set; }
    }

    /// <summary>
    /// Valid defaults to false, so a reply without that field counts as a rejection. MaxMachines
    /// defaults to 2 when the reply omits it.
    /// </summary>
    private sealed class LicenseServerResponse
    {
        public bool Valid { get; set; }
        public string Message { get; set; } = string.Empty;
        public string? LicenseToken { get; set; }
        public string? Email { get; set; }
        public string? Product { get; set; }
        public string? MachineId { get; set; }
        public string[] DeviceIds { get; set; } = Array.Empty<string>();
        public int MachinesUsed { get; set; }
        public int MaxMachines { get; set; } = 2;
    }
}
