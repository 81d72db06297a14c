using System;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

namespace Torlalor.UpdateManager.Errors
{
    /// <summary>
    /// Class to handle the exceptions which are related to Web Connectivity/use.
    /// </summary>
    [Serializable]
    public sealed class WebErrorException : ErrorException,
        ISerializable
    {
        #region Constructors
        /// <summary>
        /// Sets the web error and the exception based on the passed error number.
        /// </summary>
        /// <param name="errorNumber">The error number whose enum value needs to be set.</param>
        /// <param name="innerException">Any inner exception that has occured.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WebErrorException(int errorNumber, WebException innerException)
            : base(errorNumber, innerException)
        {
        }

        /// <summary>
        /// Sets the web error and the exception based on the passed error.
        /// </summary>
        /// <param name="error">The error enum whose value needs to be set.</param>
        /// <param name="innerException">Any inner exception that has occured.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public WebErrorException(Enum error, WebException innerException)
            : base(error, innerException)
        {
        }

        /// <summary>
        /// Provides a parameterized cnstructor that then sets the attribute
        /// based on the serialized values. This is useful while deserialization
        /// of the exception objects.
        /// </summary>
        /// <param name="information">An instance of <C>SerializationInfo</C> type that the exception will need to de-serialize.</param>
        /// <param name="context">An instance of <C>StreamingContext</C> type represents
        /// source or destination of a given serialization stream and provides an
        /// additional caller-defined context.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private WebErrorException(SerializationInfo information, StreamingContext context) : base (information,context)
        {
        }
        #endregion
        #region ISerializable Members

        /// <summary>
        /// <c>GetObjectData</c> populates a <c>SerializeInformation</c> object
        /// with the data used for serialization. Overrides the base class method.
        /// </summary>
        /// <param name="info">An instance of <C>SerializationInfo</C> type that the
        /// exception will need to serialize.</param>
        /// <param name="context">An instance of <C>StreamingContext</C> type
        /// represents source or destination of a given serialization stream and provides
        /// an additional caller-defined context.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // This type adds no fields of its own, so all serialized state is whatever the base
            // class writes here. The private deserialization constructor hands the same
            // SerializationInfo straight to the base constructor, so the two sides must stay
            // matched. Skipping this call would leave that constructor without the entries it
            // reads. If a field is ever added to this class, add it to info after this call and
            // read it back in that constructor.
            base.GetObjectData(info, context);
        }

        #endregion
    }
}
