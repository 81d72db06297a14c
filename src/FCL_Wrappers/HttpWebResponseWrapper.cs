/*
 * Gives callers an IHttpWebResponse backed by a real HttpWebResponse by passing the body stream,
 * length and last-modified time straight through, and closes the response when Dispose or the
 * finalizer runs Cleanup.
 */
using System;
using System.IO;
using System.Net;
using Torlalor.UpdateManager.Utilities;
using System.Diagnostics.CodeAnalysis;

namespace Torlalor.UpdateManager.FCL_Wrappers
{
	public class HttpWebResponseWrapper : DisposableObject, IHttpWebResponse
	{
		private HttpWebResponse response;

		public HttpWebResponseWrapper(HttpWebResponse response)
		{
			this.response = response;
		}

		public DateTime LastModified
		{
			get
			{
				return response.LastModified;
			}
		}

		public void Close()
		{
			response.Close();
		}

		protected override void Cleanup()
		{
			// The null check also covers a wrapper that was built around a null response.
			if (response != null)
			{
				response.Close();
				response = null;
			}

		}

		public Stream GetResponseStream()
		{
			return response.GetResponseStream();
		}

		public long ContentLength
		{
			get
			{
				return response.ContentLength;
			}
		}
	}
}
