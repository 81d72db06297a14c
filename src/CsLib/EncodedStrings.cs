namespace CsLib
{
    /// <summary>
    /// The assembly's coded strings, looked up by their number.
    /// </summary>
    internal static class EncodedStrings
    {
        /// <summary>
        /// Gets the string with the given number.
        /// </summary>
        /// <param name="index">The number of the string.</param>
        /// <returns>The string.</returns>
        internal static string GetString(int index)
        {
            // The numbers are lookup keys only. An unknown key throws ArgumentOutOfRangeException
            // rather than returning null.
            switch (index)
            {
                case 8164:
                    // the resource of the log messages
                    return "Torlalor.UpdateManager.Utilities.LogMessages";
                case 8254:
                    return "Log message not found for key: ";
                case 8286:
                    // install argument placeholders
                    return "%LOCALFOLDER%";
                case 8316:
                    return "%LANGUAGE%";
                case 8336:
                    return "%SETUPLOG%";
                default:
                    throw new System.ArgumentOutOfRangeException("index");
            }
        }
    }
}
