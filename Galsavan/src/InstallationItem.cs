using System;
using System.IO;
using GalsavanData.Update;
using ObnoNix.Models;
using ZalvoVel.UI;
using ZalvoVel.UI.Dialogs;

namespace Galsavan
{
    /// <summary>
    /// One package of the manual update: what it installs, the file the user assigned to it, the
    /// action that installs it, and its state.
    /// </summary>
    public sealed class InstallationItem : ViewModelBase
    {
        private bool _IsSelected;
        private string _FilePath;
        private InstallationStatus _Status;

        public int InstallOrderId { get; set; }

        public string Description { get; set; }

        public GalsavanUpdateSystem System { get; set; }

        public string DownloadUrl { get; set; }

        public string UpdateInformation { get; set; }

        public long RequieredDiskSpace { get; set; }

        /// <summary>
        /// True when the file is already on this computer and needs no download.
        /// </summary>
        public bool IsDownloaded { get; set; }

        public Action InstallAction { get; set; }

        /// <summary>
        /// Size in bytes of the assigned file, 0 while none is assigned or it does not exist.
        /// </summary>
        public long FileSize => FilePath != null && File.Exists(FilePath) ? new FileInfo(FilePath).Length : 0;

        public bool IsSelected
        {
            get { return _IsSelected; }
            set { Set(ref _IsSelected, value); }
        }

        public string FilePath
        {
            get { return _FilePath; }
            set { Set(ref _FilePath, value); }
        }

        public InstallationStatus Status
        {
            get { return _Status; }
            set { Set(ref _Status, value); }
        }

        public Command SelectFileCommand => RegisterCommand(() => SelectFileCommand, () => new Command(SelectFileCommand_Execute));

        private void SelectFileCommand_Execute()
        {
            string filePath = FileDialogs.Open();

            if (filePath != null)
                FilePath = filePath;
        }
    }
}
