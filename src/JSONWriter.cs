using System;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Threading;
using System.Linq;
using System.Globalization;
using System.Diagnostics.CodeAnalysis;
using Torlalor.UpdateManager.Utilities;

namespace Torlalor.UpdateManager
{
	/// <summary>
	/// Appends one update record to a JSON file in the download directory. When no file matches, it
	/// creates a new one holding machine details.
	/// </summary>
	public class JSONWriter
	{
		private CultureInfo cultureInfo;
		private RegionInfo regionInfo;
		private ManagementScope msInfo;
		private ObjectQuery objQuery;
		private ManagementObjectSearcher mObjSearcher;
		private ManagementObjectCollection mObjCollect;
		private string sExistingJsonFilePath;
		private string fileName;
		private JavaScriptSerializer jsonSerializer;
		private bool jsonFileExists;
		private String jsonUMNType1;
		private String jsonUMNType2;
		private String jsonUMNType3;
		private StreamWriter streamWriter;

		public JSONWriter()
		{
			cultureInfo = null;
			regionInfo = null;
			msInfo = null;
			objQuery = null;
			mObjSearcher = null;
			mObjCollect = null;
			sExistingJsonFilePath = string.Empty;
			jsonSerializer = null;
			jsonFileExists = false;
		}

		/// <summary>
		/// Every failure is logged and swallowed. A null string argument fails at Trim, and then
		/// nothing is written.
		/// </summary>
		public void WriteInfo(string updateName, string productName, string productVersion, byte downloadStatus, byte installationStatus, string installationType, string updateDate, string source)
		{
			try
			{
				UpdateInfo info = new UpdateInfo();
				if (null != info)
				{
					info.UpdateName = updateName.Trim();
					info.ProductName = productName.Trim();
					info.ProductVersion = productVersion.Trim();
					info.DownloadStatus = downloadStatus;
					info.InstallationStatus = installationStatus;
					info.InstallationType = installationType.Trim();
					info.UpdateDate = updateDate.Trim();
					info.Source = source.Trim();
					
					JSonData existingJSonData = new JSonData();
					// read existing file data if the file exists; it is deleted once the new json file below holds it
					bool existingFileFound = ExistingFileFound();
					// Records from a file matching matchingFilenameRx are carried into the new
					// file. A file matching matchingFilename is instead appended to in place.
					if (existingFileFound)
					{
						string existingJsonString = File.ReadAllText(fileName);
						jsonSerializer = new JavaScriptSerializer();
						existingJSonData = jsonSerializer.Deserialize<JSonData>(existingJsonString);
					}

					// new json file to create
					if (!ExistingFileExists())
					{
						try
						{
							getUMNTypes();
							// get filename for new json file
							streamWriter = new StreamWriter(Path.Combine(UpdateManagerConstants.DownloadDirectory, getNewJsonFileName()));
						}
						catch
						{
							streamWriter = new StreamWriter(Path.Combine(UpdateManagerConstants.DownloadDirectory, getNewJsonFileName() + UpdateManagerConstants.JsonFileExtension));
						}
						JSonData newJSonData = new JSonData();
						newJSonData.ComputerName = GetComputerName();
						newJSonData.UMNType1 = jsonUMNType1;
						newJSonData.UMNType2 = jsonUMNType2;
						newJSonData.UMNType3 = jsonUMNType3;
						newJSonData.UUID = getComputerSystemProductUUID();
						newJSonData.DomainName = GetDomainName();
						newJSonData.Country = GetCurrentCountry();
						newJSonData.OperatingSystem = getWindowsOSVersion();
						// This reflects the operating system, not the process, so a 32-bit process
						// on a 64-bit system reports OS64.
						newJSonData.OSType = Environment.Is64BitOperatingSystem ? UpdateManagerConstants.OS64 : UpdateManagerConstants.OS32;
						newJSonData.OSVersion = getOSName();

						// copy data from the exiting jsonData, since we have a new file, we dont have to worry about looping
						if (0 != existingJSonData.JSonUpdateInfo.Count)
						{
							foreach (UpdateInfo existingInfo in existingJSonData.JSonUpdateInfo)
							{
								// Old records keep their order, and the new record goes last.
								newJSonData.JSonUpdateInfo.Add(existingInfo);
							}
						}

						newJSonData.JSonUpdateInfo.Add(info);

						jsonSerializer = new JavaScriptSerializer();
						string json = jsonSerializer.Serialize(newJSonData);

						streamWriter.Write(json);
						// The path is read before Close and compared with fileName, so the file
						// just written is never deleted as the old one.
						string newJsonFilePath = ((FileStream)streamWriter.BaseStream).Name;
						streamWriter.Close();
						if (existingFileFound && fileName != newJsonFilePath)
						{
							// The old file is removed only after the new file is written and
							// closed, so a failed write keeps its records.
							File.Delete(fileName);
						}
					}
					else
					{
						string existingJsonString = File.ReadAllText(sExistingJsonFilePath);
						jsonSerializer = new JavaScriptSerializer();
						existingJSonData = jsonSerializer.Deserialize<JSonData>(existingJsonString);
						// Closes a writer left from an earlier call before the same path is
						// reopened.
						if (null != streamWriter) streamWriter.Close();
						existingJSonData.JSonUpdateInfo.Add(info);

						jsonSerializer = new JavaScriptSerializer();
						string json = jsonSerializer.Serialize(existingJSonData);
						// StreamWriter(path) overwrites the file, so the full record set is
						// written back each time.
						streamWriter = new StreamWriter(sExistingJsonFilePath);

						streamWriter.Write(json);
						streamWriter.Close();
					}
				}
			}
			catch (Exception exception)
			{
				// Closing here keeps a failed call from holding the file open.
				if (null != streamWriter) streamWriter.Close();
				Logger.DefaultInstance.TryLog(this, exception);
			}
		}

		private void getUMNTypes()
		{
			jsonUMNType1 = UpdateManagerConstants.JsonNAVal;
			jsonUMNType2 = UpdateManagerConstants.JsonNAVal;
			jsonUMNType3 = UpdateManagerConstants.JsonNAVal;
		}

		private String getNewJsonFileName()
		{
			string uuid = getComputerSystemProductUUID();
			// Name is the uppercase UUID, then the prefix, then the local time in the
			// invariant-culture format, then the extension. If the WMI lookup fails, the name
			// starts with the prefix.
			return uuid.ToUpper() + UpdateManagerConstants.JsonFileNamePrefix + DateTime.Now.ToString(UpdateManagerConstants.JsonFileDatePostfix, CultureInfo.InvariantCulture) + UpdateManagerConstants.JsonFileExtension;
		}

		/// <summary>
		/// Checks if there is a json file already available for use
		/// If a file exists then the update info is added to the json data file
		///  else a new json data file will be created in the TorlalorUpdateManager folder
		///  return true if json data file was available return false if no file found
		/// </summary>
		/// <returns></returns>
		private bool ExistingFileExists()
		{
			bool retVal = false;
			// browse TorlalorUpdateManager folder for any existing json data files
			Regex r = new Regex(UpdateManagerConstants.matchingFilename);
			if (null != r)
			{
				// check for existing json file for this PC and current update being processed and then use such file to write to; if file exists, then use it, else create new file:
				var filelist = Directory.GetFiles(UpdateManagerConstants.DownloadDirectory).Where(p => r.IsMatch(Path.GetFileName(p)));
				string[] matchingFiles = filelist.ToArray();
				// Only the first match from Directory.GetFiles is used; GetFiles gives no
				// guaranteed order.
				if (null != matchingFiles && matchingFiles.Length > 0)
				{
					sExistingJsonFilePath = matchingFiles[0];
					retVal = true;
				}
			}
			return retVal;
		}

		private bool ExistingFileFound()
		{
			bool retVal = false;
			// browse TorlalorUpdateManager folder for any existing json data files
			Regex r = new Regex(UpdateManagerConstants.matchingFilenameRx);
			if (null != r)
			{
				// check for existing json file for this PC and current update being processed and then use such file to write to; if file exists, then use it, else create new file:
				var filelist = Directory.GetFiles(UpdateManagerConstants.DownloadDirectory).Where(p => r.IsMatch(Path.GetFileName(p)));
				string[] matchingFiles = filelist.ToArray();
				if (null != matchingFiles && matchingFiles.Length > 0)
				{
					fileName = matchingFiles[0];
					retVal = true;
				}
			}
			return retVal;
		}

		private String GetCurrentCountry()
		{
			string retVal = string.Empty;
			try
			{
				cultureInfo = Thread.CurrentThread.CurrentCulture;
				// For a neutral or invariant culture these constructors throw ArgumentException,
				// and the country is then empty.
				regionInfo = new RegionInfo(cultureInfo.LCID);

				regionInfo = new RegionInfo(cultureInfo.Name);
				retVal = regionInfo.EnglishName;
				return retVal;
			}
			catch (ArgumentException)
			{
				return retVal;
			}
		}

		/// <summary>
		/// Gets the system's computer name. 
		/// This is name established at system startup, when the value is initially set. It may be changed.
		/// </summary>
		/// <returns></returns>
		private String GetComputerName()
		{
			string retVal = string.Empty;
			try
			{
				retVal = Environment.MachineName;   // Gets the NetBIOS name of this local computer.
				return retVal;
			}
			catch (InvalidOperationException)
			{
				return retVal;
			}
			catch (Exception)
			{
				return retVal;
			}
		}

		/// <summary>
		/// Gets the domain name
		/// </summary>
		/// <returns></returns>
		private String GetDomainName()
		{
			string retVal = string.Empty;
			try
			{
				retVal = Environment.UserDomainName;   // Gets the Name of the associated domain.
				// Any domain other than DomainVal is reported as JsonNAVal. Only an exception
				// yields an empty string.
				if (retVal != UpdateManagerConstants.DomainVal)
				{
					// if this is not the expected domain then set it to N/A
					retVal = UpdateManagerConstants.JsonNAVal;
				}
				return retVal;
			}
			catch (InvalidOperationException)
			{
				return retVal;
			}
			catch (PlatformNotSupportedException)
			{
				return retVal;
			}
			catch (Exception)
			{
				return retVal;
			}
		}

		[SuppressMessage("Microsoft.Management", "CA1007:UseGenericsWhereAppropriate")]
		private String getComputerSystemProductUUID()
		{
			string retVal = string.Empty;
			try
			{
				msInfo = new ManagementScope(string.Format(CultureInfo.InvariantCulture, @"\\{0}\ROOT\CIMV2", @"."), null);
				if (null != msInfo)
				{
					msInfo.Connect();
					objQuery = new ObjectQuery("SELECT * FROM Win32_ComputerSystemProduct");
					mObjSearcher = new ManagementObjectSearcher(msInfo, objQuery);
					mObjCollect = mObjSearcher.Get();
					// The last non-null object's UUID wins. Any failure, including a missing UUID
					// value, leaves the result empty.
					foreach (ManagementObject queryObj in mObjCollect)
					{
						if (null != queryObj)
						{
							retVal = queryObj["UUID"].ToString();
						}
					}
				}
			}
			catch (Exception)
			{
			}

			return retVal;
		}

		/// <summary>
		/// Retrieves the operating system name
		/// </summary>
		/// <returns></returns>
		private string getWindowsOSVersion()
		{
			string retVal = string.Empty;
			try
			{
				msInfo = new ManagementScope(string.Format(CultureInfo.InvariantCulture, @"\\{0}\ROOT\cimv2", @"."), null);
				if (null != msInfo)
				{
					msInfo.Connect();
					objQuery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
					mObjSearcher = new ManagementObjectSearcher(msInfo, objQuery);
					mObjCollect = mObjSearcher.Get();
					foreach (ManagementObject queryObj in mObjCollect)
					{
						if (null != queryObj)
						{
							retVal = queryObj["Name"].ToString();
						}
					}
				}
				return retVal;
			}
			catch (Exception)
			{
				return retVal;
			}
		}

		/// <summary>
		/// Retrieve the current Windows OS version
		/// </summary>
		/// <returns></returns>
		private string getOSName()
		{
			string retVal = string.Empty;
			try
			{
				string query = "SELECT Caption FROM Win32_OperatingSystem";

				ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

				// With no result, os is null and the next line throws, which the catch turns into
				// an empty string.
				ManagementObject os = searcher.Get().Cast<ManagementObject>().FirstOrDefault();

				retVal = os.Properties["Caption"].Value.ToString();
				return retVal;
			}
			catch (Exception)
			{
				return retVal;
			}
		}
	}
}
