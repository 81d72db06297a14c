using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Torlalor.UpdateManager.Errors
{
    /// <summary>
    /// Variation of Exception which also shows an error number
    /// </summary>
    [Serializable]
    public class ErrorException : Exception, ISerializable
    {
        #region Fields

        /// <summary>
        /// Exception that carries an integer error number. The number is included in ToString and
        /// in serialized data.
        /// </summary>
        private int _errorNumber;

        #endregion



        #region Properties

        /// <summary>
        /// Gets the error number.
        /// </summary>
        public int ErrorNumber
        {
            get { return _errorNumber; }
            // The setter is private, so the number is fixed once construction finishes.
            private set { _errorNumber = value; }
        }

        #endregion



        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorException"/> class with a specified error number.
        /// </summary>
        /// <param name="errorNumber">Integer representing a custom error value.</param>
        public ErrorException(int errorNumber)
        {
            ErrorNumber = errorNumber;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorException"/> class with a specified error number and a specified error message.
        /// </summary>
        /// <param name="errorNumber">Integer representing a custom error value.</param>
        /// <param name="message">The message that describes the error.</param>
        public ErrorException(int errorNumber, string message)
            : base(message)
        {
            ErrorNumber = errorNumber;
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorException"/> class with a specified error number, a specified  error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="errorNumber">Integer representing a custom error value.</param>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception</param>
        public ErrorException(int errorNumber, string message, Exception innerException)
            : base(message, innerException)
        {
            ErrorNumber = errorNumber;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorException"/> class with a specified error number and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="errorNumber">Integer representing a custom error value.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public ErrorException(int errorNumber, Exception innerException)
            : base(null, innerException)
        {
            // With a null message, Message falls back to the default text that Exception
            // generates.
            ErrorNumber = errorNumber;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorException"/> class with a specified enum value.
        /// </summary>
        /// <param name="error">Enum value representing a custom error.</param>
        public ErrorException(Enum error)
        {
            // Converts the enum's underlying value. An enum value outside the int range throws
            // OverflowException here, so the exception is never created.
            ErrorNumber = Convert.ToInt32(error, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorException"/> class with a specified enum value and a specified error message.
        /// </summary>
        /// <param name="error">Enum value representing a custom error.</param>
        /// <param name="message">The message that describes the error.</param>
        public ErrorException(Enum error, string message)
            : base(message)
        {
            ErrorNumber = Convert.ToInt32(error, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorException"/> class with a specified enum value, a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="error">Enum value representing a custom error.</param>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception. If the innerException parameter is not a null reference, 
        /// the current exception is raised in a catch block that handles the inner exception</param>
        public ErrorException(Enum error, string message, Exception innerException)
            : base(message, innerException)
        {
            ErrorNumber = Convert.ToInt32(error, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorException"/> class with a specified enum value and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="error">Enum value representing a custom error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public ErrorException(Enum error, Exception innerException)
            : base(null, innerException)
        {
            ErrorNumber = Convert.ToInt32(error, CultureInfo.InvariantCulture);
        }
        #endregion



        #region Methods

        /// <summary>
        /// Returns the fully qualified name of this exception and information about  the stack tracke, including the error number.
        /// </summary>
        /// <returns> A string containing the stack trace.</returns>
        public override string ToString()
        {
            // Prepends a line such as "Error Number: 42". ErrorDialog.Show passes ex.ToString() as
            // details, so the number also appears there.
            return "Error Number: " + ErrorNumber.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                base.ToString();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ErrorException"/> class with serialized data.
        /// </summary>
        /// <param name="information">The SerializationInfo that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The StreamingContext that contains contextual information about the source or destination.</param>
        protected ErrorException(SerializationInfo information, StreamingContext context)
            : base(information, context)
        {
            // The key must match the one written in GetObjectData. GetInt32 throws
            // SerializationException if the key is absent.
            ErrorNumber = information.GetInt32(@"ErrorNumber");
        }

        /// <summary>
        /// When overridden in a derived class, sets the SerializationInfo with information about the exception.
        /// </summary>
        /// <param name="info">The SerializationInfo that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The StreamingContext that contains contextual information about the source or destination.</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base data is stored first so that Message, the inner exception and the stack
            // survive together with the number.
            base.GetObjectData(info, context);

            info.AddValue(@"ErrorNumber", ErrorNumber);
        }
        #endregion
    }

    /// <summary>
    /// Custom error exception to identify Push UI not running error.
    /// </summary>
    [Serializable]
    public class PushUINotRunningErrorException : ErrorException
    {
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="PushUINotRunningErrorException"/> class with specific error number.
        /// </summary>
        /// <param name="errorNumber">Integer representing error number</param>
        public PushUINotRunningErrorException(int errorNumber)
            : base(errorNumber) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="PushUINotRunningErrorException"/> class with specific error enum value.
        /// </summary>
        /// <param name="error">Enum error value</param>
        public PushUINotRunningErrorException(Enum error)
            : base(error) { }

        #endregion
    }
}
