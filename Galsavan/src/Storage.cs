using System;
using System.IO;
using Microsoft.Win32;
using ValbeRia.Logging;

namespace Galsavan
{
	/// <summary>
	/// Folder paths used by the application.
	/// </summary>
	public static class Storage
	{
		/// <summary>
		/// Paths which will be used by the application.
		/// </summary>
		public static class Paths
		{
			/// <summary>
			/// Path of the root directory of the application.
			/// </summary>
			public static readonly string ApplicationRootDirectory;

			/// <summary>
			/// Path of the application.
			/// </summary>
			public static readonly string ApplicationDirectory;

			/// <summary>
			/// Path for the windows application data.
			/// </summary>
			public static readonly string AppData;

			/// <summary>
			/// Registry key of the application.
			/// </summary>
			public const string Registry = @"Software\GALRAVIO\data4doc";

			/// <summary>
			/// ApplicationRootDirectory stays null unless the application directory sits directly
			/// inside a folder named "app".
			/// </summary>
			static Paths()
			{
				ApplicationDirectory = ZalvoVel.ApplicationBase.Path;
				AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"GALRAVIO\data4doc");

				DirectoryInfo dir = new DirectoryInfo(ApplicationDirectory);
				// dir.Parent is null for a drive root, which throws in this static constructor.
				if (string.Equals(dir.Parent.Name, "app", StringComparison.OrdinalIgnoreCase))
				{
					ApplicationRootDirectory = dir.Parent.Parent.FullName;
				}
			}

			/// <summary>
			/// Is the application root directory a UNC path?
			/// </summary>
			public static bool IsApplicationRootUncPath()
			{
				// Throws when the root directory is null.
				Uri uri = new Uri(ApplicationRootDirectory, UriKind.Absolute);
				return uri.IsUnc;
			}
		}

		/// <summary>
		/// Gets the path of the root directory of the application.
		/// </summary>
		public static string ApplicationRootDirectory()
		{
			return ApplicationRootDirectory(null, null);
		}

		/// <summary>
		/// Creates a directory in the root directory or gets the path of an existing one.
		/// </summary>
		/// <param name="path">Path of the directory.</param>
		public static string ApplicationRootDirectory(string path)
		{
			return ApplicationRootDirectory(path, null);
		}

		/// <summary>
		/// Creates a directory in the root directory or gets the path of an existing one.
		/// </summary>
		/// <param name="path">Path of the directory.</param>
		/// <param name="fileName">File name to append to the directory path.</param>
		public static string ApplicationRootDirectory(string path, string fileName)
		{
			// The root is only known for the "app" folder layout, hence the explicit exception.
			if (Paths.ApplicationRootDirectory == null)
			{
				throw new ApplicationException("Root directory of application not found.");
			}

			return CreateSubDirectory(Paths.ApplicationRootDirectory, path, fileName);
		}

		/// <summary>
		/// Creates a directory in the application directory or gets the path of an existing one.
		/// </summary>
		/// <param name="path">Path of the directory.</param>
		public static string ApplicationDirectory(string path)
		{
			return ApplicationDirectory(path, null);
		}

		/// <summary>
		/// Creates a directory in the application directory or gets the path of an existing one.
		/// </summary>
		/// <param name="path">Path of the directory.</param>
		/// <param name="fileName">File name to append to the directory path.</param>
		public static string ApplicationDirectory(string path, string fileName)
		{
			return CreateSubDirectory(Paths.ApplicationDirectory, path, fileName);
		}

		/// <summary>
		/// Creates a directory in the windows AppData directory or gets the path of an existing one.
		/// </summary>
		/// <param name="path">Path of the directory.</param>
		public static string AppDataDirectory(string path)
		{
			return AppDataDirectory(path, null);
		}

		/// <summary>
		/// Creates a directory in the windows AppData directory or gets the path of an existing one.
		/// </summary>
		/// <param name="path">Path of the directory.</param>
		/// <param name="fileName">File name to append to the directory path.</param>
		public static string AppDataDirectory(string path, string fileName)
		{
			return CreateSubDirectory(Paths.AppData, path, fileName);
		}

		/// <summary>
		/// Gets the registry key of the application.
		/// </summary>
		/// <param name="path">The subkeys path.</param>
		public static RegistryKey RegistryKey(string path)
		{
			// Path.Combine gives the backslash separator the registry expects.
			path = Path.Combine(Paths.Registry, path);
			// Opened writable; the caller owns the returned key and must dispose it.
			RegistryKey key = Registry.CurrentUser.OpenSubKey(path, true);

			if (key == null)
			{
				key = Registry.CurrentUser.CreateSubKey(path);
				if (key == null)
				{
					throw new IOException("Config registry key could not be created: HKCU\\" + path);
				}
				Log.Write(LogEntrySeverity.Message, LogEntrySource.Registry, LogEntryType.Default, "Registry key created: HKCU\\" + path);
			}

			return key;
		}

		/// <summary>
		/// Creates a directory in the base directory or gets the path of an existing one.
		/// </summary>
		/// <param name="baseDirectory">The base directory to use.</param>
		/// <param name="path">Path of the sub directory.</param>
		/// <param name="fileName">File name to append to the directory path.</param>
		private static string CreateSubDirectory(string baseDirectory, string path, string fileName)
		{
			string fullPath = path == null ? baseDirectory : Path.Combine(baseDirectory, path);

			try
			{
				// Creation failures are logged only; the path is still returned, and later use of
				// it may fail.
				if (!Directory.Exists(fullPath))
				{
					Directory.CreateDirectory(fullPath);
					Log.Write(LogEntrySeverity.Message, LogEntrySource.Path, LogEntryType.Default, "Directory created: " + fullPath);
				}
			}
			catch (Exception exception)
			{
				Log.Write(LogEntrySeverity.Failure, LogEntrySource.Path, LogEntryType.Default, "Failed to create directory: " + fullPath);
				Log.Exception(LogEntrySeverity.Failure, LogEntrySource.Path, exception);
			}

			return fileName == null ? fullPath : Path.Combine(fullPath, fileName);
		}
	}
}
