using System;
using System.Security.Permissions;
using System.Runtime.Serialization;

namespace Torlalor.UpdateManager.Utilities
{
    /// <summary>
    /// Provides base implementation for implementing disposable cross application objects.
    /// </summary>
    [Serializable()]
    public abstract class DisposableMarshalByRefObject : MarshalByRefObject, IDisposable
    {
        [NonSerialized()]
        private object disposalSyncRoot;

        [NonSerialized()]
        private bool disposed;

        /// <summary>
        /// Gets whether or not this object has been disposed.
        /// </summary>
        protected bool Disposed
        {
            get
            {
                lock (this.disposalSyncRoot)
                {
                    return this.disposed;
                }
            }
        }
        /// <summary>
        /// Constructs a new DisposableMarshalByRefObject object.
        /// </summary>
        public DisposableMarshalByRefObject()
            : base()
        {
            this.disposalSyncRoot = new object();
            this.disposed = false;
        }

        /// <summary>
        /// Safegaurd handles in case Dispose is not called.
        /// </summary>
        ~DisposableMarshalByRefObject()
        {
            // Runs only when Dispose never completed, since Dispose suppresses finalization.
            this.Cleanup();
        }

        /// <summary>
        /// Instantiates a new instance to be used for locking during disposal.
        /// </summary>
        [OnDeserialized()]
        public void OnDeserialized(StreamingContext context)
        {
            // Both fields are NonSerialized, so a deserialized copy arrives with a null lock
            // object; recreating it keeps Dispose and Disposed from locking on null.
            this.disposalSyncRoot = new object();
            this.disposed = false;
        }

        /// <summary>
        /// Cleanup any outstanding resources not handles
        /// within the Dispose method.
        /// </summary>
        protected virtual void Cleanup()
        {
        }

        /// <summary>
        /// Disposes of any unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            lock (this.disposalSyncRoot)
            {
                // Repeated Dispose calls run Cleanup once.
                if (!this.disposed)
                {
                    this.Cleanup();
                    // Set only after Cleanup returns, so if Cleanup throws, the object stays
                    // undisposed and finalizable.
                    this.disposed = true;
                    // Stops the finalizer from running Cleanup a second time.
                    GC.SuppressFinalize(this);
                }
            }
        }
    }

}
