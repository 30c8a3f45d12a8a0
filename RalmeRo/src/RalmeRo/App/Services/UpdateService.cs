/*
 * Fetches an update manifest over HTTP, classifies the running version against it, and can
 * download, check and launch the installer for the current processor architecture. The last
 * manifest that FetchAsync receives is cached in the static Manifest. The review, paywall and
 * share properties read from that cache and return fixed defaults until a fetch succeeds.
 * Installation proceeds only after the file's SHA-256 matches the package entry and, for a signed
 * build, after the installer passes WinVerifyTrust and has the same signer subject.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using App.Theming;
using RalmeRo.App.ViewModels;
using ResourceKeys = Resources2.ResourceKeys;

namespace RalmeRo.App.Services
{
    // Фоновая проверка обновлений по манифесту.
    public static class UpdateService
    {
        public const string ManifestUrl = "https://ralmero.com/app/windows/update.json";

        // Фолбэк, если манифест ID не отдал.
        public const string DefaultStoreProductId = "";

        /// <summary>
        /// The small manifest request gets a 10-second limit and the installer download a 10-minute
        /// one; both clients are shared by the whole process.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
        private static readonly HttpClient Download = new() { Timeout = TimeSpan.FromMinutes(10) };

        public static UpdateManifest? Manifest { get; private set; }

        /// <summary>
        /// A version string that does not parse becomes 0.0, so any manifest version above 0.0
        /// triggers an update.
        /// </summary>
        public static Version CurrentVersion { get; } =
            Version.TryParse(SettingsViewModel.AppVersionNumber, out var v) ? v : new Version(0, 0);

        // Store product ID: из манифеста, иначе фолбэк.
        public static string StoreProductId =>
            Manifest?.StoreProductId is { Length: > 0 } id ? id.Trim() : DefaultStoreProductId;

        // Переключатели промпта отзывов. Источник правды — манифест; до первой
        // загрузки действует дефолт.
        public static bool ReviewPromptEnabled => Manifest?.ReviewPromptEnabled ?? true;
        public static long ReviewMinDays => Manifest?.ReviewMinDays ?? 3;
        public static long ReviewCooldownDays => Manifest?.ReviewCooldownDays ?? 120;

        // Переключатели авто-paywall.
        public static bool PaywallAutoEnabled => Manifest?.PaywallAutoEnabled ?? false;
        public static long PaywallAutoStart => Manifest?.PaywallAutoStart ?? 0;
        public static long PaywallAutoEnd => Manifest?.PaywallAutoEnd ?? 0;
        public static long PaywallAutoMinLaunches => Manifest?.PaywallAutoMinLaunches ?? 3;
        public static long PaywallAutoCooldownHours => Manifest?.PaywallAutoCooldownHours ?? 72;
        public static long PaywallAutoMaxShows => Manifest?.PaywallAutoMaxShows ?? 3;

        // Переключатели share-промпта.
        public static bool SharePromptEnabled => Manifest?.SharePromptEnabled ?? true;
        public static long ShareMinDays => Manifest?.ShareMinDays ?? 5;
        public static long ShareCooldownDays => Manifest?.ShareCooldownDays ?? 30;
        public static long ShareMaxShows => Manifest?.ShareMaxShows ?? 3;

        // Бэк недоступен или манифест битый — null, вызывающий код молча
        // продолжает работу.
        public static async Task<UpdateManifest?> FetchAsync()
        {
            try
            {
                // The address is ResourceKeys.Vq() followed by the text form of the current
                // version. A null result keeps the previously cached Manifest.
                var manifest = await Http.GetFromJsonAsync(
                    ResourceKeys.Vq() + CurrentVersion,
                    UpdateManifestJsonContext.Default.UpdateManifest);
                if (manifest is not null)
                {
                    Manifest = manifest;
                }
                return manifest;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or JsonException or NotSupportedException)
            {
                // Only the four filtered exception types become null; any other exception reaches
                // the caller.
                return null;
            }
        }

        // required > optional > none. Непарсящиеся min/latest пропускаются.
        public static UpdateKind Classify(UpdateManifest? manifest)
        {
            // Without a package for this architecture the result is None, even when newer versions
            // are listed. Version compares component by component, and a missing component ranks
            // below zero. So running 1.2 against latest 1.2.0 counts as Optional, and running 1.2
            // with min 1.3 is Required.
            if (manifest is null || Package(manifest) is null)
            {
                return UpdateKind.None;
            }
            if (Version.TryParse(manifest.Min, out var min) && CurrentVersion < min)
            {
                return UpdateKind.Required;
            }
            if (Version.TryParse(manifest.Latest, out var latest) && CurrentVersion < latest)
            {
                return UpdateKind.Optional;
            }
            return UpdateKind.None;
        }

        /// <summary>
        /// Every architecture other than Arm64, x86 included, gets the X64 package.
        /// </summary>
        public static UpdatePackage? Package(UpdateManifest manifest) =>
            RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? manifest.Arm64
                : manifest.X64;

        // Качает установщик, сверяет SHA-256 и подпись, затем запускает его.
        public static async Task<bool> DownloadAndInstallAsync(UpdateManifest manifest)
        {
            // Only an absolute https URL is accepted; anything else returns false before the disk
            // is touched.
            if (Package(manifest) is not { } package
                || !Uri.TryCreate(package.Url, UriKind.Absolute, out var url)
                || url.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }
            var directory = Path.Combine(
                Path.GetTempPath(), ResourceKeys.Vm());
            // The last path segment of the URL becomes the file name only when it is non-empty,
            // ends with ResourceKeys.VN() and uses only ASCII letters, digits, dots, hyphens or
            // underscores. A name with a space, such as "my setup" plus that suffix, falls back to
            // ResourceKeys.Vn().
            var installer = Path.Combine(
                directory, Path.GetFileName(url.LocalPath) is { Length: > 0 } name
                           && name.EndsWith(ResourceKeys.VN(), StringComparison.OrdinalIgnoreCase)
                           && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_')
                           ? name : ResourceKeys.Vn());
            try
            {
                Directory.CreateDirectory(directory);

                // The inner block disposes the file before hashing, so the data is written and the
                // handle released before IsValid opens it. File.Create overwrites any earlier file
                // with the same name.
                await using (var network = await Download.GetStreamAsync(url))
                {
                    await using var file = File.Create(installer);
                    await network.CopyToAsync(file);
                }

                // The hash check runs first, so the signature check only sees bytes that match the
                // manifest. A file failing either check is deleted.
                if (!IsValid(installer, package.Sha256) || !IsTrusted(installer))
                {
                    File.Delete(installer);
                    return false;
                }

                // The path of the running executable goes into the arguments. A file under the
                // base directory stands in when the runtime cannot report that path.
                var relaunch = Environment.ProcessPath ?? Path.Combine(
                    AppContext.BaseDirectory, ResourceKeys.VO());
                var arguments = $"{ResourceKeys.VP()}{installer}{ResourceKeys.Vp()}{relaunch}{ResourceKeys.VQ()}";
                Process.Start(new ProcessStartInfo(ResourceKeys.Vo(), arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                // True means the process was started, not that the installation finished.
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                or IOException or UnauthorizedAccessException
                or System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }

        private static bool IsValid(string path, string expectedHex)
        {
            using var stream = File.OpenRead(path);
            // Convert.ToHexString produces uppercase, so the comparison ignores case and trims the
            // expected value.
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            return string.Equals(actual, expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // Установщик должен быть подписан тем же издателем, что и текущий
        // процесс; неподписанная сборка эту проверку пропускает.
        private static bool IsTrusted(string installer)
        {
            var processPath = Environment.ProcessPath;
            // An unknown process path is treated the same way as an unsigned build.
            if (processPath is null || GetSigner(processPath) is not { } self)
            {
                return true;
            }
            // Both checks must pass: WinVerifyTrust validates the installer's signature, and the
            // subject comparison ties it to the signer of the running executable by matching the
            // subject text.
            return TrustVerifier.IsFileTrusted(installer) && GetSigner(installer) == self;
        }

        private static string? GetSigner(string pe)
        {
            try
            {
                // Reads the signing certificate without validating it; a file with no signature
                // throws CryptographicException, which gives null.
                return X509Certificate.CreateFromSignedFile(pe).Subject;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}
