using System;

namespace Torlalor.UpdateManager
{
	/// <summary>
	/// The information on one update written to the update information json file.
	/// </summary>
	public class UpdateInfo
	{
		public String UpdateName { get; set; }

		public String ProductName { get; set; }

		public String ProductVersion { get; set; }

		/// <summary>
		/// Stored as a byte, so each status written to the json file is a number from 0 to 255.
		/// </summary>
		public byte DownloadStatus { get; set; }

		public byte InstallationStatus { get; set; }

		public String InstallationType { get; set; }

		public String UpdateDate { get; set; }

		public String Source { get; set; }
	}
}
