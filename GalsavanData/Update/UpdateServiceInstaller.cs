using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GalsavanData.Configuration;
using ZalvoVel;
using ZalvoVel.IO;

namespace GalsavanData.Update
{
    /// <summary>
    /// Installs a version of the local update service (a Windows service): downloads its package from the update
    /// server (or takes a given file), stops the service, unpacks it into the service folder below the
    /// installation folder and starts it again.
    /// </summary>
    public sealed class UpdateServiceInstaller
    {
        private readonly string _RootPath;
        private readonly string _ProcessName;

        public UpdateServiceInstaller(string rootPath, string processName)
        {
            _RootPath = rootPath ?? throw new ArgumentNullException(nameof(rootPath));
            _ProcessName = processName ?? throw new ArgumentNullException(nameof(processName));
        }

        public TransferCallback DownloadProgressCallback { get; set; }

        public Action DownloadCompleteCallback { get; set; }

        /// <summary>Installs the version; file is a package downloaded before, or null to download it now.</summary>
        public void Install(string version, UpdateBranch branch, string file)
        {
            string package = file ?? Path.Combine(Path.GetTempPath(), $"{_ProcessName}_{version}.zip");
            if (file == null)
            {
                GalsavanUpdate.Download(GalsavanUpdateSystem.UpdateService, branch, package, DownloadProgressCallback, version);
            }
            DownloadCompleteCallback?.Invoke();

            string directory = Path.Combine(_RootPath, "UpdateService");
            ServiceCommand("stop");
            if (!CSharp.Timeout(() => Process.GetProcessesByName(_ProcessName).Length == 0, TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(100)))
            {
                Process.GetProcessesByName(_ProcessName).FirstOrDefault()?.Kill();
            }

            Directory.CreateDirectory(directory);
            ZipFile.ExtractToDirectory(package, directory, true);
            if (file == null)
            {
                File.Delete(package);
            }

            if (ServiceCommand("start") != 0)
            {
                throw new InvalidOperationException($"Der Dienst {_ProcessName} konnte nicht gestartet werden.");
            }
        }

        /// <summary>Runs sc.exe with a command for the service and returns its exit code.</summary>
        private int ServiceCommand(string command)
        {
            var start = new ProcessStartInfo("sc.exe", $"{command} \"{_ProcessName}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using var process = Process.Start(start);
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
