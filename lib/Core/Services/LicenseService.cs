using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ImapBackupTool.Common.Helpers;
using ImapBackupTool.Common.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ImapBackupTool.Core.Services
{
    /// <summary>
    /// Activates, checks and deactivates the licence with the vendor's licence server and keeps
    /// the licence it issued in the config folder. The stored file alone never activates: only a
    /// licence the server accepted during this run counts, so a copied or hand-written file, or
    /// one that cannot be checked because the server is unreachable, leaves the free edition.
    /// </summary>
    public class LicenseService
    {
        public const string ServerUrlVariable = "IMAPBACKUP_LICENSE_SERVER_URL";
        public const string DefaultServerUrl = "https://licensing.vendor.example";

        // The calls sit in front of the UI (start-up, the Activate button), so a dead server must
        // not keep the user waiting long.
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        private readonly object _lock = new object();
        private LicenseInfo _accepted;
        private volatile bool _isActivated;

        public static LicenseService Shared { get; } = new LicenseService();

        public static string GetMachineId() => MachineIdentity.Current;

        public bool IsActivated => _isActivated;

        private static string LicenseFilePath => Path.Combine(AppSettings.ConfigFolder, "license.json");

        /// <summary>Read on every call, so a changed environment (tests, a test server) is followed.</summary>
        private static string ServerUrl
        {
            get
            {
                var url = Environment.GetEnvironmentVariable(ServerUrlVariable);
                return (string.IsNullOrWhiteSpace(url) ? DefaultServerUrl : url.Trim()).TrimEnd('/');
            }
        }

        /// <summary>
        /// Asks the server about the stored licence. A refused licence is deleted; one that cannot
        /// be checked is kept for the next start but does not count as activated now.
        /// </summary>
        public async Task ValidateStoredLicenseAsync()
        {
            var stored = ReadLicenseFile();
            if (stored == null)
            {
                SetAccepted(null);
                return;
            }

            var answer = await AskServerAsync("validate", stored.LicenseKey).ConfigureAwait(false);
            if (!answer.Answered)
            {
                AppLogger.Warning("The stored licence could not be checked: " + answer.Message, null);
                SetAccepted(null);
            }
            else if (!answer.Accepted)
            {
                AppLogger.Warning("The licence server refused the stored licence: " + answer.Message, null);
                DeleteLicenseFile();
                SetAccepted(null);
            }
            else
            {
                SetAccepted(stored);
            }
        }

        /// <summary>
        /// Null unless the stored licence is the one the server accepted during this run: the
        /// activation view unlocks on any licence returned here that is valid.
        /// </summary>
        public Task<LicenseInfo> LoadLocalLicenseAsync()
        {
            var stored = ReadLicenseFile();
            LicenseInfo result;
            lock (_lock)
            {
                var same = stored != null && _accepted != null
                    && stored.LicenseKey == _accepted.LicenseKey && stored.MachineId == _accepted.MachineId;
                result = same ? stored : null;
            }
            SetAccepted(result);
            return Task.FromResult(result);
        }

        public async Task<Result<LicenseInfo>> ActivateAsync(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return Result.Fail<LicenseInfo>("Enter a licence key.");

            var answer = await AskServerAsync("activate", licenseKey.Trim()).ConfigureAwait(false);
            if (!answer.Answered || !answer.Accepted)
                return Result.Fail<LicenseInfo>(answer.Message);

            // The server's word alone is not enough: the licence it sends must still be usable
            // here, or the program would be activated with a licence IsValid rejects later.
            if (answer.License == null || !answer.License.IsValid)
                return Result.Fail<LicenseInfo>("The licence server sent no valid licence for this machine.");

            try
            {
                Directory.CreateDirectory(AppSettings.ConfigFolder);
                File.WriteAllText(LicenseFilePath, JsonConvert.SerializeObject(answer.License, Formatting.Indented));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                AppLogger.Error("The licence could not be saved.", ex);
                return Result.Fail<LicenseInfo>("The licence was accepted but could not be saved: " + ex.Message);
            }

            SetAccepted(answer.License);
            return Result.Success(answer.License);
        }

        /// <summary>The stored licence is removed only when the server agrees, so its seat is freed.</summary>
        public async Task<Result> DeactivateAsync()
        {
            var stored = ReadLicenseFile();
            if (stored == null)
                return Result.Fail("No licence is stored on this machine.");

            var answer = await AskServerAsync("deactivate", stored.LicenseKey).ConfigureAwait(false);
            if (!answer.Answered || !answer.Accepted)
                return Result.Fail(answer.Message);

            DeleteLicenseFile();
            SetAccepted(null);
            return Result.Success();
        }

        private void SetAccepted(LicenseInfo license)
        {
            lock (_lock)
            {
                _accepted = license;
                _isActivated = license != null && license.IsValid;
            }
        }

        private static LicenseInfo ReadLicenseFile()
        {
            try
            {
                if (!File.Exists(LicenseFilePath))
                    return null;
                var license = JsonConvert.DeserializeObject<LicenseInfo>(File.ReadAllText(LicenseFilePath));
                return string.IsNullOrWhiteSpace(license?.LicenseKey) ? null : license;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                AppLogger.Warning("The stored licence could not be read.", ex);
                return null;
            }
        }

        private static void DeleteLicenseFile()
        {
            try
            {
                File.Delete(LicenseFilePath);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                AppLogger.Warning("The stored licence could not be deleted.", ex);
            }
        }

        /// <summary>
        /// Posts the key and machine id to the server. A 5xx answer counts as not answered, like a
        /// network failure, so a server fault never deletes a paid licence.
        /// </summary>
        private static async Task<ServerAnswer> AskServerAsync(string action, string licenseKey)
        {
            var url = ServerUrl + "/api/license/" + action;
            var body = JsonConvert.SerializeObject(new { licenseKey, machineId = GetMachineId() });
            try
            {
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var response = await _http.PostAsync(url, content).ConfigureAwait(false))
                {
                    var code = (int)response.StatusCode;
                    if (code >= 500)
                        return new ServerAnswer { Message = $"The licence server failed (HTTP {code}). Try again later." };

                    JObject reply = null;
                    try
                    {
                        reply = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    }
                    catch (JsonException)
                    {
                        // An answer that is not JSON carries no licence and no message: it is a refusal.
                    }

                    var accepted = response.IsSuccessStatusCode && reply?.Value<bool?>("success") == true;
                    var message = reply?.Value<string>("message");
                    return new ServerAnswer
                    {
                        Answered = true,
                        Accepted = accepted,
                        Message = string.IsNullOrWhiteSpace(message) ? $"The licence server refused the request (HTTP {code})." : message,
                        License = accepted ? (reply["license"] as JObject)?.ToObject<LicenseInfo>() : null,
                    };
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return new ServerAnswer { Message = $"The licence server at {ServerUrl} could not be reached: {ex.Message}" };
            }
        }

        private sealed class ServerAnswer
        {
            public bool Answered;
            public bool Accepted;
            public string Message;
            public LicenseInfo License;
        }
    }
}
