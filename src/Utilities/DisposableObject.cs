using System;
using System.Runtime.Serialization;

namespace Torlalor.UpdateManager.Utilities
{
	/// <summary>
	/// This abstract base class lets us create serializable objects with ease.
	/// </summary>
	[Serializable]
	public abstract class DisposableObject : IDisposable
	{
		#region Data Members declaration
		[NonSerialized]
		private object syncRoot = new object();
		[NonSerialized]
		private bool alreadyDisposed = false;

		#endregion Data Members declaration

		#region Custom Methods
		/// <summary>
		/// Gets whether the instance has already been disposed.
		/// </summary>
		protected bool Disposed
		{
			get
			{
				lock (syncRoot)
				{
					return alreadyDisposed;
				}
			}
		}

		#endregion

		#region Constructors And Destructor

		/// <summary>
		/// The constructor.
		/// </summary>
		public DisposableObject()
		{
		}

		/// <summary>
		/// The destructor.
		/// </summary>
		~DisposableObject()
		{
			// Runs only if Dispose never finished, since Dispose suppresses finalization.
			Cleanup();
		}

		/// <summary>
		/// Implement this method to put any additional cleanup in.
		/// </summary>
		protected virtual void Cleanup()
		{
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Dispose the instance.
		/// </summary>
		public void Dispose()
		{
			lock (syncRoot)
			{
				// Re-entering the same lock is allowed, so this does not block.
				if (!Disposed)
				{
					Cleanup();
					// Set after Cleanup: if Cleanup throws, the object stays undisposed and
					// finalizable.
					alreadyDisposed = true;
					GC.SuppressFinalize(this);
				}
			}
		}

		#endregion
		/// <summary>
		/// Reinitializes non-serialized members when the object is deserialized.
		/// </summary>
		/// <param name="context">The StreamingContext object for this operation.</param>
		[OnDeserialized]
		public void OnDeserialized(StreamingContext context)
		{
			// Deserialization skips field initializers, so syncRoot would be null and lock would
			// throw.
			syncRoot = new object();
			alreadyDisposed = false;
		}
	}
}
