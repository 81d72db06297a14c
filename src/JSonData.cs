/*
 * Holds one machine's report for JavaScriptSerializer, which turns it into the JSON report file
 * and back: identity, domain, country and operating-system fields, plus the list of update
 * records.
 */
using System;
using System.Collections.Generic;

namespace Torlalor.UpdateManager
{
	public class JSonData
	{
		private String jsUUID;
		private String jsComputerName;
		private String jsUMNType1;
		private String jsUMNType2;
		private String jsUMNType3;
		private String jsDomainName;
		private String jsCountry;
		private String jsOperatingSystem;
		private String jsOSType;
		private String jsOSVersion;
		private List<UpdateInfo> jsUpdateInfoList;

		public String UUID
		{
			get { return jsUUID; }
			set { jsUUID = value; }
		}

		public String ComputerName
		{
			get { return jsComputerName; }
			set { jsComputerName = value; }
		}


		public String UMNType1
		{
			get { return jsUMNType1; }
			set { jsUMNType1 = value; }
		}

		public String UMNType2
		{
			get { return jsUMNType2; }
			set { jsUMNType2 = value; }
		}

		public String UMNType3
		{
			get { return jsUMNType3; }
			set { jsUMNType3 = value; }
		}

		public String DomainName
		{
			get { return jsDomainName; }
			set { jsDomainName = value; }
		}

		public String Country
		{
			get { return jsCountry; }
			set { jsCountry = value; }
		}

		public String OperatingSystem
		{
			get { return jsOperatingSystem; }
			set { jsOperatingSystem = value; }
		}

		public String OSType
		{
			get { return jsOSType; }
			set { jsOSType = value; }
		}

		public String OSVersion
		{
			get { return jsOSVersion; }
			set { jsOSVersion = value; }
		}

		/// <summary>
		/// The public setter lets the serializer fill this list from the file's array when it reads
		/// an existing report back in.
		/// </summary>
		public List<UpdateInfo> JSonUpdateInfo
		{
			get { return jsUpdateInfoList; }
			set { jsUpdateInfoList = value; }
		}

		/// <summary>
		/// Starting with an empty list lets callers add records or check Count without testing for
		/// null. A report read from a file with no update array still has this empty list.
		/// </summary>
		public JSonData()
		{
			JSonUpdateInfo = new List<UpdateInfo>();
		}
	}
}
