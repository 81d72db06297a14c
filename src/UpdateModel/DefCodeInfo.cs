/*
 * Holds a code, product name, expiry date and status as four plain strings behind read-write
 * properties, with no validation or conversion.
 */
namespace Torlalor.UpdateManager.UpdateModel
{
    public class DefCodeInfo
    {
        private string defCode;
        private string productName;
        /// <summary>
        /// The date is kept as text, so any format or null is accepted, and callers must parse it
        /// themselves before comparing dates.
        /// </summary>
        private string expiryDate;
        private string status;

        public string DefCode
        {
            get { return defCode; }
            set { defCode = value; }
        }

        public string ProductName
        {
            get { return productName; }
            set { productName = value; }
        }

        public string ExpiryDate
        {
            get { return expiryDate; }
            set { expiryDate = value; }
        }

        public string Status
        {
            get { return status; }
            set { status = value; }
        }
    }
}
