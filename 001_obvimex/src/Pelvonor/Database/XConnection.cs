using System.Data;
using System.Web;

namespace Pelvonor.Database
{
    public partial class XConnection
    {
        #region prefix
        /// <summary>
        /// Every database name passed through the prefixing constructors gets this string in front,
        /// so the database actually opened is the prefixed name.
        /// </summary>
        private static string prefix = "dbt_";

        public XConnection()
        {
        }

        /// <summary>
        /// Always prefixes the database name; the connection string is built now, but no connection
        /// opens until OpenDB is called.
        /// </summary>
        public XConnection(string dbname, string user, string pass, string host, int port)
        {
            _dbname = prefix + dbname;
            _user = user;
            _pass = pass;
            _host = host;
            _port = port;

            _Conn = string.Format(ConnectionStringDefaultFormatNpgsql, _host, _user, _pass, _dbname, _port);
        }

        /// <summary>
        /// With prefix false the database name is used exactly as given.
        /// </summary>
        public XConnection(string dbname, string user, string pass, string host, int port, bool prefix) {
            if (prefix)
            {
                _dbname = XConnection.prefix + dbname;
            }
            else {
                _dbname = dbname;
            }
            
            _user = user;
            _pass = pass;
            _host = host;
            _port = port;

            _Conn = string.Format(ConnectionStringDefaultFormatNpgsql, _host, _user, _pass, _dbname, _port);
        }

        /// <summary>
        /// With prefix false the caller's nmprefix replaces the static prefix, so an empty nmprefix
        /// leaves the name unchanged.
        /// </summary>
        public XConnection(string dbname, string user, string pass, string host, int port, bool prefix, string nmprefix)
        {
            if (prefix){
                _dbname = XConnection.prefix + dbname;
            }else{
                _dbname = nmprefix + dbname;
            }
            _user = user;
            _pass = pass;
            _host = host;
            _port = port;

            _Conn = string.Format(ConnectionStringDefaultFormatNpgsql, _host, _user, _pass, _dbname, _port);
        }
        #endregion

        #region Fields

        private string _dbname;
        private string _user;
        private string _pass;
        private string _host;
        private int _port;
        private Npgsql.NpgsqlConnection _conn;
        private string _Conn = string.Empty;

        #endregion

        #region Propertys

        public Npgsql.NpgsqlConnection DatabaseConnection
        {
            get { return _conn; }
        }

        /// <summary>
        /// Reports 1 only when the connection is open and 0 otherwise; it reads _conn directly, so
        /// it needs OpenDB to have run at least once.
        /// </summary>
        public int ConnectionState
        {
            get
            {
                if (_conn.State == System.Data.ConnectionState.Open)
                    return 1;
                else
                    return 0;
            }
        }

        public string ConnectionString
        {
            get {
                return _Conn;
            }

            set {
                _Conn = value;
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// Closes any earlier connection, then opens a new one from _Conn. Failures show up only in
        /// the return code and msgcon.
        /// </summary>
        public int OpenDB(out string msgcon)
        {
            int _ret = -1;
            msgcon = string.Empty;

            if (_conn != null)
            {
                _conn.Close();
            }
            // Uses the string as last stored, so a ConnectionString set before this call changes
            // which string gets opened.
            string _validQuery = _Conn;
            try
            {
                _conn = new Npgsql.NpgsqlConnection(_validQuery);
                _conn.Open();
                _ret = (int)DEX.ERR_CODES.NO_ERROR;
            }
            catch (Npgsql.NpgsqlException ex)
            {
                // Only Npgsql exceptions are caught here; any other exception from Open reaches
                // the caller.
                string _msower = string.Format(DEX.SQL_CONN_ERR, ex.ErrorCode.ToString(), ex.Message);
                msgcon = _msower;
                _ret = (int)DEX.ERR_CODES.EXC_POSTGRES_ERROR;
                return _ret;
            }

            return _ret;
        }

        public int OpenDB()
        {
            string _ret = string.Empty;
            return OpenDB(out _ret);
        }

        public void CloseDB()
        {
            string msg = string.Empty;
            CloseDB(out msg);
        }

        /// <summary>
        /// Needs OpenDB to have run first, because _conn stays null until then.
        /// </summary>
        public void CloseDB(out string msgcon)
        {
            msgcon = string.Empty;
            try
            {
                _conn.Close();
            }
            catch (Npgsql.NpgsqlException ex)
            {
                string _msower = string.Format(DEX.SQL_CLOSE_CONN_ERR, ex.ErrorCode.ToString(), ex.Message);
                msgcon = _msower;
            }
        }

        #endregion
    }
}
