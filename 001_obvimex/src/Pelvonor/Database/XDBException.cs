using System;
using System.Web;

namespace Pelvonor.Database
{
    /// <summary>
    /// Holds the database error code as a string next to the message shown to the user.
    /// </summary>
    public class XDBException : SystemException
    {
        private string _errCode;

        public XDBException(string message, string errCode)
            : base(message)
        {
            _errCode = errCode;
        }

        public string ErrorCode
        {
            get
            {
                return _errCode;
            }
        }
    }
}
