using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Pelvonor.Database;

namespace obvimex.Config
{
    /// <summary>
    /// Plain holder for login values; nothing here checks or uses them.
    /// </summary>
    public class LoginData
    {
        private string _user;
        private string _pass;
        private string _db;
        private string _host;

        public LoginData()
        {

        }
        #region properti
        public string user
        {
            get{
                return _user;
            }
            set
            {
                _user = value;
            }
        }

        public string pass
        {
            get{
                return _pass;
            }
            set
            {
                _pass = value;
            }
        }

        public string db
        {
            get
            {
                return _db;
            }
            set
            {
                _db = value;
            }
        }

        public string host
        {
            get
            {
                return _host;
            }
            set
            {
                _host = value;
            }
        }
        #endregion

       
       }
}
