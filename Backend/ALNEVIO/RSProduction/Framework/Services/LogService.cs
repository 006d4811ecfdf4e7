using System;
using System.IO;
using Library.Utils;
using ALNEVIO.RSProduction.Framework.UI.Data;
using System.IO.Compression;

namespace ALNEVIO.RSProduction.Framework.Services
{
	/// <summary>
	/// Service for locating the directories that log files are written to
	/// </summary>
	public class LogService : ILogService
	{
		/// <summary>
		/// Gets the base directory to output log files into
		/// </summary>
		/// <returns>the directory</returns>
		public string GetLogBaseDirectory(ILocalDataStore settings)
		{
			String dir = "";
			// Only the final check below covers every path: any folder that does not exist is
			// replaced by the local application data folder.
			try
			{
				// If reading the current data folder throws, that error is swallowed and the
				// application folder is tried next.
				try
				{
					// try the version helper first
					try
					{
						// Any failure here leaves dir empty, so the settings are asked instead.
						dir = VersionHelper.GetLogBaseDirectory();
					}
					catch
					{
						// no action needed
					}

					// if we don't have a directory from the version helper get it from the settings
					if (String.IsNullOrEmpty(dir))
						dir = settings.GetCurrentDataDirectory();
				}
				catch
				{
					//no action needed
				}

				// otherwise, use the application directory
				if (String.IsNullOrEmpty(dir))
					dir = settings.GetApplicationDirectory();
			}
			finally
			{
				// if we don't have a directory at this point, or if the directory doesn't exist use the local application data directory
				if (String.IsNullOrEmpty(dir) || !Directory.Exists(dir))
					dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			}

			return dir;
		}

		/// <summary>
		/// Gets the directory to output the log files in
		/// </summary>
		/// <returns></returns>
		public string GetLogDirectory(ILocalDataStore settings)
		{
			// A base of C:\Data gives C:\Data\logs; this only builds the path and never creates
			// the folder.
			return Path.Combine(GetLogBaseDirectory(settings), "logs");
		}
	}
}
