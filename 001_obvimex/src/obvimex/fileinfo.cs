using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;

namespace obvimex
{
    /// <summary>
    /// GetVersion always returns an empty string.
    /// </summary>
    public class fileinfo
    {
        public fileinfo()
        {
        }
        
        public string GetVersion()
        {
            string _ret= string.Empty;
            return _ret;
        }

    }
}
