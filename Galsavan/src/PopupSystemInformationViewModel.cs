using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ObnoNix.Models;

namespace Galsavan
{
    /// <summary>
    /// The facts about this installation that support asks for: program and data versions, the
    /// computer, its addresses and the data service in use.
    /// </summary>
    public sealed class PopupSystemInformationViewModel : ViewModelBase
    {
        public PopupSystemInformation View { get; private set; }

        public List<KeyValuePair<string, string>> Entries { get; private set; }

        public PopupSystemInformationViewModel(PopupSystemInformation view)
        {
            View = view;

            // Several values can be null, for example with no drug metadata loaded or no user
            // logged in. The view must show an empty value for those.
            Entries = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Programm", App.ProductName + " " + ZalvoVel.ApplicationBase.Version),
                new KeyValuePair<string, string>("Arzneimitteldaten", DataLookup.ProMetaData?.Version),
                new KeyValuePair<string, string>("Datenstand", DataLookup.ProMetaData?.DatabaseDrugDate.ToString("dd.MM.yyyy")),
                new KeyValuePair<string, string>("Datendienst", Config.Database.IsProLocal ? "lokal" : Config.Database.ProUrl),
                new KeyValuePair<string, string>("Benutzer", Singletons.Session.Current.User?.UserName),
                new KeyValuePair<string, string>("Computername", Environment.MachineName),
                new KeyValuePair<string, string>("Windows-Benutzer", Environment.UserName),
                new KeyValuePair<string, string>("Betriebssystem", Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " (64 Bit)" : " (32 Bit)")),
                new KeyValuePair<string, string>(".NET", Environment.Version.ToString()),
                new KeyValuePair<string, string>("IP-Adressen", string.Join(", ", GetAddresses())),
            };
        }

        private static IEnumerable<string> GetAddresses()
        {
            // Only IPv4 addresses of interfaces that are up are listed, with loopback excluded.
            // IPv6 addresses are left out. With no match the joined text is empty.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(address => address.Address.ToString());
        }
    }
}
