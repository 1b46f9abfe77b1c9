using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using GalsavanData.Configuration;
using GalsavanData.Vidal;
using Microsoft.Win32;
using ValbeRia.Rest;
using ZalvoVel.IO;
using ZalvoVel.IO.Http;

namespace GalsavanData.Update
{
    /// <summary>
    /// The update server (current versions, release dates, download sizes and downloads per part
    /// and branch) and the installed versions on this computer.
    /// </summary>
    public static class GalsavanUpdate
    {
        private const string InstallationRegistryPath = @"SOFTWARE\GALRAVIO\data4doc";
        private static JsonHttp _Http;
        private static string _ServerUrl;

        /// <summary>Address of the update server.</summary>
        public static string ServerUrl
        {
            get => _ServerUrl;
            set { _ServerUrl = value; _Http = null; }
        }

        private static JsonHttp Http => _Http ??= new JsonHttp(ServerUrl);

        /// <summary>Null when the server has no release of the part in the branch.</summary>
        public static string GetCurrentVersion(GalsavanUpdateSystem system, UpdateBranch branch) => FindRelease(system, branch)?.Version;

        /// <summary>Null when the server has no release of the part in the branch.</summary>
        public static DateTime? GetReleaseDate(GalsavanUpdateSystem system, UpdateBranch branch) => FindRelease(system, branch)?.ReleaseDate;

        public static long GetDownloadSize(GalsavanUpdateSystem system, UpdateBranch branch) => GetRelease(system, branch).Size;

        /// <summary>The download of a version; for Pro the version is its cache key.</summary>
        public static string GetDownloadUrl(GalsavanUpdateSystem system, UpdateBranch branch, string version)
            => $"{ServerUrl.TrimEnd('/')}/{system}/{branch}/download/{Uri.EscapeDataString(version ?? string.Empty)}";

        public static void Download(GalsavanUpdateSystem system, UpdateBranch branch, string fileName, TransferCallback callback, string version)
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromHours(2) };
            client.CreateGetRequest(GetDownloadUrl(system, branch, version)).ReadFile(fileName, callback);
        }

        private static Release GetRelease(GalsavanUpdateSystem system, UpdateBranch branch) => Http.Get<Release>($"{system}/{branch}");

        /// <summary>Null when the server has no release of the part in the branch (404).</summary>
        private static Release FindRelease(GalsavanUpdateSystem system, UpdateBranch branch)
        {
            try
            {
                return GetRelease(system, branch);
            }
            catch (RestException ex) when (ex.ResponseStatusCode == (int)HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        private sealed class Release
        {
            public string Version { get; set; }
            public DateTime? ReleaseDate { get; set; }
            public long Size { get; set; }
        }

        /// <summary>
        /// The installed version: for a Windows service the file version of its program, otherwise
        /// the version the installer noted; "0.0.0.0" when the part is not installed.
        /// </summary>
        public static string GetInstalledVersion(GalsavanUpdateSystem system, string serviceName)
        {
            string program = GetServiceProgram(serviceName);
            if (program != null && File.Exists(program))
            {
                return FileVersionInfo.GetVersionInfo(program).FileVersion ?? "0.0.0.0";
            }
            return ReadInstallationValue("Version." + system) ?? "0.0.0.0";
        }

        /// <summary>The folder the program was installed to, as the installer noted it; else the running program's folder.</summary>
        public static string GetInstallationPathFromRegistry()
            => ReadInstallationValue("InstallPath") ?? AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>The folder of a part: of its service's program, else the installation folder.</summary>
        public static string GetInstallationPath(GalsavanUpdateSystem system, string serviceName)
        {
            string program = GetServiceProgram(serviceName);
            return program != null ? Path.GetDirectoryName(program) : GetInstallationPathFromRegistry();
        }

        /// <summary>The quoted path of the service wrapper that runs the service (it also removes it).</summary>
        public static string GetMSWPathWithQuotes(string serviceName)
        {
            string program = GetServiceProgram(serviceName) ?? throw new InvalidOperationException($"Service '{serviceName}' not installed.");
            return $"\"{program}\"";
        }

        private static string ReadInstallationValue(string name)
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }
            using var key = Registry.LocalMachine.OpenSubKey(InstallationRegistryPath);
            return key?.GetValue(name) as string;
        }

        /// <summary>The program file of a Windows service, from its ImagePath without quotes and arguments.</summary>
        private static string GetServiceProgram(string serviceName)
        {
            if (string.IsNullOrEmpty(serviceName) || !OperatingSystem.IsWindows())
            {
                return null;
            }
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}");
            string imagePath = (key?.GetValue("ImagePath") as string)?.Trim();
            if (string.IsNullOrEmpty(imagePath))
            {
                return null;
            }
            imagePath = Environment.ExpandEnvironmentVariables(imagePath);
            if (imagePath.StartsWith("\""))
            {
                return imagePath.Substring(1, imagePath.IndexOf('"', 1) - 1);
            }
            int exe = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exe >= 0 ? imagePath.Substring(0, exe + 4) : imagePath;
        }
    }
}
