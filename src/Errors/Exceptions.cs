using System;

namespace Torlalor.UpdateManager.Errors
{
    /// <summary>
    /// Execution not completed when launched other program
    /// </summary>
    public sealed class ExecutionNotCompleted : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutionNotCompleted"/> class.
        /// </summary>
        public ExecutionNotCompleted()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExecutionNotCompleted"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public ExecutionNotCompleted(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Exception thrown when there is no user logged currently.
    /// </summary>
    public sealed class NoActiveUserException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NoActiveUserException"/> class.
        /// </summary>
        public NoActiveUserException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NoActiveUserException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public NoActiveUserException(string message)
            : base(message)
        {
        }
    }
}
