using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Collections;

namespace Pelvonor.Database
{
    /// <summary>
    /// Wraps a single command on the connection taken from the given XConnection. SQLCommand or
    /// CreateCommand has to run before anything executes or adds parameters.
    /// </summary>
    public class XData
    {

        #region fields

        private Npgsql.NpgsqlConnection _conn;
        private Npgsql.NpgsqlCommand _Command;
        private CommandType _CMDType;
        private XConnection _dbconn;
        private string tablename;
        private string sql;
        private int TimeOut;
        private int _TimeOutProses;
        private bool _UseCustomTimeOut;

        //Insert ANd Update Field
        private ArrayList _fieldinsert;
        private ArrayList _valueinsert;

        //where clause filed
        private ArrayList _fieldcond;
        private ArrayList _valuecond;
        private ArrayList _opcond;
        private ArrayList _andcond;

        //field settings
        private ArrayList _fieldset;
        private ArrayList _valueset;

        //field settings with kantor
        private ArrayList _kantorset;

        private string _fieldok = string.Empty;
        private string _fieldconseting = string.Empty;
        private string _fieldkantorsetting = string.Empty;
        #endregion

        #region contsruct

        public XData(XConnection dbconnection)
        {
            // Keeps the connection object as it is right now; if OpenDB runs later, _conn still
            // points at the old connection until an Execute method refreshes it.
            _conn = dbconnection.DatabaseConnection;
            _dbconn = dbconnection;
            _UseCustomTimeOut = false;
        }
        #endregion


        #region property
        /// <summary>
        /// Set Time Out Proses Database
        /// </summary>
        public int TimeOutProses
        {
            // Once set, the custom timeout is used for every later SQLCommand on this instance.
            set
            {
                _TimeOutProses = value;
                _UseCustomTimeOut = true;
            }
        }
        /// <summary>
        /// SQL Command yang di kirim ke server database
        /// </summary>
        public string SQLCommand
        {
            get
            {
                return this.sql;
            }
            // Each assignment starts a new command, so parameters must be added after SQLCommand
            // is set, never before.
            set
            {
                this.sql = value;
                _Command = new Npgsql.NpgsqlCommand();
                _Command.Connection = _conn;
                _Command.CommandText = SQLCommand;
                if (_UseCustomTimeOut)
                {
                    _Command.CommandTimeout = _TimeOutProses;
                }
                else
                {
                    // With no custom timeout this passes the unassigned field, which is 0.
                    _Command.CommandTimeout = TimeOut;
                }
            }
        }
        #endregion

        /// <summary>
        /// Metoda tambahan, Add parameter
        /// </summary>
        /// <param name="paramname"></param>
        /// <param name="value"></param>
        public void AddParameter(string paramname, object value)
        {
            _Command.Parameters.AddWithValue(paramname, value);
        }

        /// <summary>
        /// Metoda tambahan, untuk date time parameter
        /// </summary>
        /// <param name="paramname"></param>
        /// <param name="value"></param>
        public void AddParameterDateTime(string paramname, DateTime value)
        {
            Npgsql.NpgsqlParameter _param = new Npgsql.NpgsqlParameter();
            // The DateTime value is sent with its DbType declared as DateTime.
            _param.DbType = System.Data.DbType.DateTime;
            _param.ParameterName = paramname;
            _param.Value = value;
            _Command.Parameters.Add(_param);
        }

        /// <summary>
        /// Method untuk mengirim sql commant ke server tanpa response apa apa
        /// </summary>
        /// <returns></returns>
        public int ExecuteSQLNonQueryNoMessage()
        {
            // Runs no connection check and catches nothing; exceptions go straight to the caller.
            _Command.ExecuteNonQuery();
            return (int)DEX.ERR_CODES.NO_ERROR;
        }

        /// <summary>
        /// Method utama untuk mengirim SQL COmmand ke server tanpa response apa apa
        /// </summary>
        /// <returns></returns>
        public int ExecuteSQLNonQuery()
        {
            int _ret = -1;

            // The reopen goes through the shared DatabaseContext connection, not the XConnection
            // given to the constructor.
            if (DatabaseContext.Connection.DatabaseConnection.State != ConnectionState.Open)
            {
                DatabaseContext.Connection.CloseDB();
                if (DatabaseContext.Connection.OpenDB() == (int)DEX.ERR_CODES.NO_ERROR)
                {
                    // The reopened connection is stored for later commands, but the command built
                    // earlier still holds the connection it was given.
                    _conn = DatabaseContext.Connection.DatabaseConnection;
                    _dbconn = DatabaseContext.Connection;
                }
                else
                {
                    return _ret;
                }
            }



            try
            {
                _Command.ExecuteNonQuery();
                _ret = (int)DEX.ERR_CODES.NO_ERROR;
            }
            catch (Npgsql.NpgsqlException nex)
            {
                // Returns before _Command is cleared, so after a failure the command and its
                // parameters are still there.
                return (int)DEX.ERR_CODES.EXC_POSTGRES_ERROR;
            }

            // On success the command is dropped, so a new SQLCommand has to be set before the next
            // execute.
            _Command = null;
            return _ret;
        }

        /// <summary>
        /// Method untuk memasukkan data hasil proses sql command ke datatable
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="dtData"></param>
        /// <returns></returns>
        public int ExecuteSQLQueryToDataTable(string tablename, ref DataTable dtData, bool DestroyCMD=true)
        {
            int _ret = -1;
            DataTable dt = new DataTable(tablename);
            dt.Columns.Clear();
            dt.Clear();

            Npgsql.NpgsqlDataAdapter _da = new Npgsql.NpgsqlDataAdapter(_Command);
            try
            {
                // Errors give EXC_ERROR, but this overload throws the message away and leaves
                // dtData as it was.
                _da.Fill(dt);
                _ret = (int)DEX.ERR_CODES.NO_ERROR;
            }
            catch (Exception ex)
            {
                _ret = (int)DEX.ERR_CODES.EXC_ERROR;
                return (int)DEX.ERR_CODES.EXC_ERROR;
            }

            // Pass false to run the same command and parameters again.
            if (DestroyCMD)
            {
                _Command = null;
            }
            dtData = dt;
            _da.Dispose();
            _da = null;

            return _ret;
        }

        /// <summary>
        /// Method untuk memasukkan data hasil proses sql command ke datatable dan error ditampung di _err (optional=>out _err)
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="dtData"></param>
        /// <returns></returns>
        public int ExecuteSQLQueryToDataTableErrTxt(string tablename, ref DataTable dtData, out string _err, bool DestroyCMD=true)
        {
            // Returns the same codes as ExecuteSQLQueryToDataTable, but dtData is always assigned,
            // even on failure, and _err holds the exception message.
            int _ret = -1;
            string _error = string.Empty;
            DataTable dt = new DataTable(tablename);
            dt.Columns.Clear();
            dt.Clear();

            Npgsql.NpgsqlDataAdapter _da = new Npgsql.NpgsqlDataAdapter(_Command);
            try
            {
                _da.Fill(dt);
                _ret = (int)DEX.ERR_CODES.NO_ERROR;
            }
            catch (Exception ex)
            {
                _ret = (int)DEX.ERR_CODES.EXC_ERROR;
                _error = ex.Message;
            }

            if (DestroyCMD)
            {
                _Command = null;
            }
            dtData = dt;
            _da.Dispose();
            _da = null;
            _err = _error;

            return _ret;
        }

        /// <summary>
        /// Method untuk memasukkan Schema hasil proses sql command ke datatable
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="dtData"></param>
        /// <returns></returns>
        public int ExecuteSchemaToDataTable(string tablename, ref DataTable dtData, bool DestroyCMD=true)
        {
            int _ret = -1;
            DataTable dt = null;

            

            try
            {
                // KeyInfo asks for key column details, so the schema table can show primary key
                // columns.
                Npgsql.NpgsqlDataReader dataReader = (Npgsql.NpgsqlDataReader)_Command.ExecuteReader(CommandBehavior.KeyInfo);

                dt = dataReader.GetSchemaTable();
                // The reader is closed here only on success; if GetSchemaTable throws, it is never
                // closed.
                dataReader.Close();



                _ret = (int)DEX.ERR_CODES.NO_ERROR;
            }
            catch (Exception ex)
            {
                _ret = (int)DEX.ERR_CODES.EXC_ERROR;
                return (int)DEX.ERR_CODES.EXC_ERROR;
            }

            if (DestroyCMD){
                _Command = null;
            }

            dtData = dt;
            return _ret;
        }

        /// <summary>
        /// Menjalankan Schema To datatable dan Error di _err (optional => out _err)
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="dtData"></param>
        /// <param name="_err"></param>
        /// <returns></returns>
        public int ExecuteSchemaToDataTableErrTxt(string tablename, ref DataTable dtData, out string _err, bool DestroyCMD = true)
        {
            int _ret = -1;
            string _error = string.Empty;
            DataTable dt = null;

            

            try
            {
                Npgsql.NpgsqlDataReader dataReader = (Npgsql.NpgsqlDataReader)_Command.ExecuteReader(CommandBehavior.KeyInfo);
                dt = dataReader.GetSchemaTable();
                dataReader.Close();
                _ret = (int)DEX.ERR_CODES.NO_ERROR;
            }
            catch (Exception ex)
            {
                _ret = (int)DEX.ERR_CODES.EXC_ERROR;
                _error = ex.Message;
            }

            if (DestroyCMD)
            {
                _Command = null;
            }

            dtData = dt;
            _err = _error;
            return _ret;
        }

        #region Build and Execute SQL Command

        /// <summary>
        /// PEnentuan Command Type
        /// </summary>
        public enum CommandType
        {
            /// <summary>
            /// Chooses which lists CreateCommand sets up and which builder ExecuteCommand runs.
            /// </summary>
            InsertCommand,
            UpdateCommand,
            DeleteCommand,
            UpdateSetting,
            UpdateSettingWithKantor
        }

        /// <summary>
        /// Method membentuk Command
        /// </summary>
        /// <param name="commandtype"></param>
        /// <param name="tablename"></param>
        public void CreateCommand(CommandType commandtype, string tablename)
        {
            // Call this first: it resets only the lists for the chosen type, and the value setters
            // ignore calls made under a different type.
            this._CMDType = commandtype;
            this.tablename = tablename;

            switch (this._CMDType)
            {
                case CommandType.InsertCommand:
                    _fieldinsert = new ArrayList();
                    _valueinsert = new ArrayList();
                    break;

                case CommandType.UpdateCommand:
                    _fieldinsert = new ArrayList();
                    _valueinsert = new ArrayList();
                    _fieldcond = new ArrayList();
                    _valuecond = new ArrayList();
                    _andcond = new ArrayList();
                    _opcond = new ArrayList();
                    break;

                case CommandType.DeleteCommand:
                    _fieldcond = new ArrayList();
                    _valuecond = new ArrayList();
                    _andcond = new ArrayList();
                    _opcond = new ArrayList();
                    break;

                case CommandType.UpdateSetting:
                    _fieldset = new ArrayList();
                    _valueset = new ArrayList();
                    _fieldkantorsetting = string.Empty;
                    _fieldconseting = string.Empty;
                    break;
                case CommandType.UpdateSettingWithKantor:
                    _fieldset = new ArrayList();
                    _valueset = new ArrayList();
                    _kantorset = new ArrayList();
                    _fieldkantorsetting = string.Empty;
                    _fieldconseting = string.Empty;
                    _fieldok = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Penentuan Field dan Value untuk insert command
        /// </summary>
        /// <param name="fieldname"></param>
        /// <param name="value"></param>
        public void InsertValue(string fieldname, object value)
        {
            // Calls under any other command type are dropped silently.
            if (_CMDType != CommandType.InsertCommand)
            {
                return;
            }

            _fieldinsert.Add(fieldname);
            _valueinsert.Add(value);
        }

        /// <summary>
        /// Mementukan Field dan Value untuk proses update command
        /// </summary>
        /// <param name="fieldname"></param>
        /// <param name="value"></param>
        public void UpdateValue(string fieldname, object value)
        {
            if (_CMDType != CommandType.UpdateCommand)
            {
                return;
            }

            _fieldinsert.Add(fieldname);
            _valueinsert.Add(value);
        }

        /// <summary>
        /// Bentuk condition untuk update dan delete command
        /// </summary>
        /// <param name="fieldname"></param>
        /// <param name="Operator"></param>
        /// <param name="value"></param>
        /// <param name="nextcondition"></param>
        public void UpdateCondition(string fieldname, string Operator, object value, string nextcondition)
        {
            // The fields, operators, values and joiners live in four parallel lists. nextcondition
            // joins this condition to the next one, so the last call should pass an empty string.
            if (_CMDType != CommandType.UpdateCommand && _CMDType != CommandType.DeleteCommand)
            {
                return;
            }

            _fieldcond.Add(fieldname);
            _opcond.Add(Operator);
            _valuecond.Add(value);
            _andcond.Add(nextcondition);
        }

        /// <summary>
        /// menentukan Setting dan value untuk command update settings
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="value"></param>
        public void SetSettingValue(string setting, object value)
        {
            // SetSettingValue works only under UpdateSetting, not UpdateSettingWithKantor.
            if (_CMDType != CommandType.UpdateSetting)
            {
                return;
            }

            _fieldset.Add(setting);
            _valueset.Add(value);
        }

        /// <summary>
        /// Menentuan Fieldname untuk Update User settings pada Table Users
        /// </summary>
        /// <param name="fieldValue"></param>
        /// <param name="fieldCond"></param>
        public void SetSettingField(string fieldValue, string fieldCond)
        {
            if (_CMDType != CommandType.UpdateSetting)
            {
                return;
            }
            _fieldconseting = fieldCond;
            _fieldkantorsetting = fieldValue;
        }

        /// <summary>
        /// Menentukan Setting dan Value dan Kantor untuk User Update Setting By Kantor
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="value"></param>
        /// <param name="kantor"></param>
        public void SetSettingKantorValue(string setting, object value, object kantor)
        {
            if (_CMDType != CommandType.UpdateSettingWithKantor)
            {
                return;
            }
            // An empty string value is stored as DBNull, so the setting is written as SQL NULL; a
            // null value throws here.
            if (!value.Equals(string.Empty))
            {
                _fieldset.Add(setting);
                _valueset.Add(value);
                _kantorset.Add(kantor);
            }
            else
            {
                _fieldset.Add(setting);
                _valueset.Add(DBNull.Value);
                _kantorset.Add(kantor);
            }
        }

        /// <summary>
        /// Menentuakan Field Update Settings By Kantor Table Users
        /// </summary>
        /// <param name="fieldValue"></param>
        /// <param name="fieldCond"></param>
        /// <param name="filedKantor"></param>
        public void SetSettingKantorField(string fieldValue, string fieldCond, string filedKantor)
        {
            if (_CMDType != CommandType.UpdateSettingWithKantor)
            {
                return;
            }
            _fieldconseting = fieldCond;
            _fieldkantorsetting = fieldValue;
            _fieldok = filedKantor;
        }

        /// <summary>
        /// Method untuk menjalankan semua proses build SQL Command dan eksekusi ke server database
        /// </summary>
        /// <returns></returns>
        public int ExecuteCommand()
        {

            // Rebuilds the command from the collected fields, runs it, and throws XDBException on
            // Npgsql errors instead of returning an error code.
            string _derr = string.Empty;
            int _ret = -1;

            if (DatabaseContext.Connection.DatabaseConnection.State != ConnectionState.Open)
            {
                DatabaseContext.Connection.CloseDB();
                // Compares to the literal 0 here, while ExecuteSQLNonQuery compares to NO_ERROR.
                if (DatabaseContext.Connection.OpenDB() == 0)
                {
                    _conn = DatabaseContext.Connection.DatabaseConnection;
                    _dbconn = DatabaseContext.Connection;
                }
                else
                {
                    return _ret;
                }
            }

            _Command = new Npgsql.NpgsqlCommand();
            _Command.Connection = _conn;

            #region Builder Command Form
            switch (this._CMDType)
            {
                case CommandType.InsertCommand:
                    Build_InsertSQLCommand();
                    break;

                case CommandType.UpdateCommand:
                    Build_UpdateSQLCommand();
                    break;

                case CommandType.DeleteCommand:
                    Build_DeleteSQLCommand();
                    break;

                case CommandType.UpdateSetting:
                    Build_UpdateSettigSQLCommand();
                    break;

                case CommandType.UpdateSettingWithKantor:
                    Build_UpdateSettingsByKantorSQLCommand();
                    break;
            } 
            #endregion

            #region Execute Command

            try
            {
                _Command.ExecuteNonQuery();
                _ret = (int)DEX.ERR_CODES.NO_ERROR;

            }
            catch (Npgsql.NpgsqlException ex)
            {
                string msgbox = string.Empty;

                // Unique and foreign key violations become friendly messages; any other error
                // passes the server message on.
                switch (ex is Npgsql.PostgresException && int.TryParse(((Npgsql.PostgresException)ex).SqlState, out int sqlState) ? sqlState : ex.ErrorCode)
                {
                    case (int)PUBCON.ERRDBCODE.UNIQUE_VIOLATION:
                        msgbox = PUBCON.DATA_EXIST;
                        break;
                    case (int)PUBCON.ERRDBCODE.FOREIGN_KEY_VIOLATION:
                        msgbox = PUBCON.DATA_CANNOT_BE_DELETED;
                        break;

                    default:
                        msgbox = ex.Message;
                        break;
                }

                throw new XDBException(msgbox, ex.ErrorCode.ToString());
            } 
            #endregion

            // Clears the insert and condition lists but not the settings lists; CreateCommand has
            // to run again before reuse.
            _Command = null;
            _fieldinsert = null;
            _valueinsert = null;
            _fieldcond = null;
            _valuecond = null;
            _opcond = null;
            _andcond = null;
            
            return _ret;
        }

        #region constructor sql command

        /// <summary>
        /// Contructor SQL Insert Command
        /// </summary>
        private void Build_InsertSQLCommand()
        {
            int iloop;
            string fields, fieldpar;
            int pcount, icount;


            string _fmt = PUBCON.TEMPLATE_COMMAND_INSERT;
            fields = string.Empty;
            fieldpar = string.Empty;
            pcount = 0;
            pcount = _fieldinsert.Count;

            // Builds the column list and the matching parameter list with no comma after the last
            // item; for example fields a and b give "a,b" and PARAMETER_MARK before each name.
            for (iloop = 0; iloop < pcount; iloop++)
            {
                if (iloop + 1 < pcount)
                {
                    fields = fields + _fieldinsert[iloop].ToString() + PUBCON.COMMA_DELIMITER;
                    fieldpar = fieldpar + PUBCON.PARAMETER_MARK + _fieldinsert[iloop].ToString() + PUBCON.COMMA_DELIMITER;
                }
                else
                {
                    fields += _fieldinsert[iloop].ToString();
                    fieldpar = fieldpar + PUBCON.PARAMETER_MARK + _fieldinsert[iloop].ToString();
                }
            }

            sql = string.Format(_fmt, this.tablename, fields, fieldpar);
            _Command.CommandText = sql;
            _Command.Parameters.Clear();
            pcount = _valueinsert.Count;
            for (icount = 0; icount < pcount; icount++)
            {
                // Parameter names are the field names, so the same field twice gives two
                // parameters with one name.
                _Command.Parameters.AddWithValue(PUBCON.PARAMETER_MARK + _fieldinsert[icount].ToString(), _valueinsert[icount]);
            }
        }

        /// <summary>
        /// Conctructor SQL Update Command
        /// </summary>
        private void Build_UpdateSQLCommand()
        {
            int iloop, pcount, iparc, icount;
            string fields;
            string condition;

            string _fmt = PUBCON.TEMPLATE_COMMAND_UPDATE;
            fields = string.Empty;
            condition = string.Empty;
            iparc = 0;

            _Command.Parameters.Clear();
            pcount = _fieldinsert.Count;
            for (iloop = 0; iloop < pcount; iloop++)
            {
                if (iloop + 1 < pcount)
                {
                    // Field names go into the SQL text as they are and only the values are
                    // parameters, so field names must not come from user input.
                    fields = fields + _fieldinsert[iloop].ToString() + PUBCON.UPDATE_PARAMETER_MARK + _fieldinsert[iloop].ToString() + PUBCON.COMMA_DELIMITER;
                }
                else
                {
                    fields = fields + _fieldinsert[iloop].ToString() + PUBCON.UPDATE_PARAMETER_MARK + _fieldinsert[iloop].ToString() + PUBCON.SPACE_DELIMITER;
                }
            }


            pcount = _fieldcond.Count;
            for (iparc = 0; iparc < pcount; iparc++)
            {
                // Each condition parameter gets its loop index as a suffix, so the same field in
                // two conditions still gets two distinct names, e.g. id0 and id1.
                condition = condition + _fieldcond[iparc].ToString() + PUBCON.SPACE_DELIMITER + _opcond[iparc].ToString() + PUBCON.CONDITION_PARAMETER_MARK + _fieldcond[iparc].ToString() + iparc.ToString() + PUBCON.SPACE_DELIMITER + _andcond[iparc].ToString() + PUBCON.SPACE_DELIMITER;
            }
            // With no conditions the WHERE clause falls back to OP_SPACE_1_EQUAL_1, so the update
            // reaches every row.
            if (condition.Trim().Equals(string.Empty))
            {
                condition = PUBCON.OP_SPACE_1_EQUAL_1;
            }

            sql = string.Format(_fmt, this.tablename, fields, condition);
            _Command.CommandText = sql;
            pcount = _fieldinsert.Count;
            for (icount = 0; icount < pcount; icount++)
            {
                _Command.Parameters.AddWithValue(PUBCON.PARAMETER_MARK + _fieldinsert[icount].ToString(), _valueinsert[icount]);
            }

            pcount = _fieldcond.Count;
            for (icount = 0; icount < pcount; icount++)
            {
                _Command.Parameters.AddWithValue(PUBCON.PARAMETER_MARK + _fieldcond[icount].ToString() + icount.ToString(), _valuecond[icount]);
            }
        }

        /// <summary>
        /// Build SQL Command Delete Query
        /// </summary>
        private void Build_DeleteSQLCommand()
        {
            string condition;
            int pcount, iparc, icount;

            string _fmt = PUBCON.TEMPLATE_COMMAND_DELETE;
            condition = string.Empty;

            pcount = _fieldcond.Count;
            for (iparc = 0; iparc < pcount; iparc++)
            {
                condition = condition + _fieldcond[iparc].ToString() + PUBCON.SPACE_DELIMITER + _opcond[iparc].ToString() + PUBCON.CONDITION_PARAMETER_MARK + _fieldcond[iparc].ToString() + iparc.ToString() + PUBCON.SPACE_DELIMITER + _andcond[iparc].ToString() + PUBCON.SPACE_DELIMITER;
            }
            // A delete with no conditions uses the same fallback and removes every row.
            if (condition.Trim().Equals(string.Empty))
            {
                condition = PUBCON.OP_SPACE_1_EQUAL_1;
            }

            sql = string.Format(_fmt, this.tablename, condition);
            _Command.CommandText = sql;
            _Command.Parameters.Clear();
            pcount = _fieldcond.Count;
            for (icount = 0; icount < pcount; icount++)
            {
                _Command.Parameters.AddWithValue(PUBCON.PARAMETER_MARK + _fieldcond[icount].ToString() + icount.ToString(), _valuecond[icount]);
            }
        }

        /// <summary>
        /// Build SQL COmmand untuk Update Setting By user
        /// </summary>
        private void Build_UpdateSettigSQLCommand()
        {
            string _sql = string.Empty;
            int iloop = 0;

            iloop = _fieldset.Count;
            // Writes one statement per setting into a single command text; each statement uses its
            // own index-suffixed value and name parameters.
            for (int icount = 0; icount < iloop; icount++)
            {
                _sql = _sql + PUBCON.SQL_UPDATE_BEGIN
                    + this.tablename
                    + PUBCON.SQL_UPDATE_SETTING
                    + this._fieldkantorsetting
                    + PUBCON.SQL_UPDATE_VALUE_MARK
                    + icount.ToString()
                    + PUBCON.SQL_UPDATE_KET_WHERE
                    + this._fieldconseting
                    + PUBCON.SQL_UPDATE_EQUAL
                    + icount.ToString()
                    + PUBCON.SQL_UPDATE_END;
            }
            this.sql = _sql;
            _Command.CommandText = sql;
            _Command.Parameters.Clear();

            iloop = _fieldset.Count;
            for (int icount = 0; icount < iloop; icount++)
            {
                _Command.Parameters.AddWithValue(PUBCON.PARAMETER_SETTING_VALUE + icount.ToString(), _valueset[icount]);
                _Command.Parameters.AddWithValue(PUBCON.PARAMETER_SETTING_NAME + icount.ToString(), _fieldset[icount]);
            }
        }

        /// <summary>
        /// Build SQL COmmand untuk Update Setting By Kantor
        /// </summary>
        private void Build_UpdateSettingsByKantorSQLCommand()
        {
            string _sql = string.Empty;
            int iloop = 0;


            iloop = _fieldset.Count;
            // Same as the per-user form, with one more kantor parameter per statement, matched by
            // index.
            for (int icount = 0; icount < iloop; icount++)
            {
                _sql = _sql + PUBCON.SQL_UPDATE_BEGIN
                    + this.tablename
                    + PUBCON.SQL_UPDATE_SETTING
                    + this._fieldkantorsetting
                    + PUBCON.SQL_UPDATE_VALUE_MARK
                    + icount.ToString()
                    + PUBCON.SQL_UPDATE_WHERE
                    + this._fieldconseting
                    + PUBCON.SQL_UPDATE_EQUAL
                    + icount.ToString()
                    + PUBCON.SQL_UPDATE_AND
                    + this._fieldok
                    + PUBCON.SQL_UPDATE_KANTOR_EQUAL
                    + icount.ToString()
                    + PUBCON.SQL_UPDATE_KANTOR_END;
            }
            this.sql = _sql;
            _Command.CommandText = sql;
            _Command.Parameters.Clear();

            iloop = _fieldset.Count;
            for (int icount = 0; icount < iloop; icount++)
            {
                _Command.Parameters.AddWithValue(PUBCON.PARAMETER_SETTING_VALUE + icount.ToString(), _valueset[icount]);
                _Command.Parameters.AddWithValue(PUBCON.PARAMETER_SETTING_NAME + icount.ToString(), _fieldset[icount]);
                _Command.Parameters.AddWithValue(PUBCON.PARAMETER_SETTING_KANTOR + icount.ToString(), _kantorset[icount]);
            }
        }

        #endregion

        #region FindOnTable
        /// <summary>
        /// Mencari data pada Table dengan parameter (fieldnmae =value)
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="condition"></param>
        /// <returns></returns>
        public int FoundOnTable(string tablename, string condition)
        {
            // condition goes into the SQL text as it is, with no parameter.
            string _com = string.Format(PUBCON.TEMPCOMMAND_FI, tablename, condition);
            this.SQLCommand = _com;
            int iret = -1;
            DataTable dtables = new DataTable();
            dtables.TableName = tablename;

            // Any return code above 0 counts as failure and gives -1; any other code counts as
            // success.
            if (this.ExecuteSQLQueryToDataTable(tablename, ref dtables) > 0)
            {
                return iret;
            }
            else
            {
                if (dtables.Rows.Count > 0)
                {
                    iret = (int)PUBCON.DBFIND.FOUND;
                }
                else
                {
                    iret = (int)PUBCON.DBFIND.NOT_FOUND;
                }
            }

            return iret;

        }

        /// <summary>
        /// Mencari data pada Table dengan field dan value tertentu (field ="value")
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="field"></param>
        /// <param name="ovalue"></param>
        /// <returns></returns>
        public int FoundOnTable(string tablename, string field, Object ovalue)
        {
            string _com = string.Format(PUBCON.TEMPCOMMAND_FIELD, tablename, field);
            this.SQLCommand = _com;
            this.AddParameter(PUBCON.PARAMETER_INQUIRY_VALUE, ovalue);

            int iret = -1;
            DataTable dtables = new DataTable();
            dtables.TableName = tablename;
            // dtables is set to null; only after a successful fill does ExecuteSQLQueryToDataTable
            // give it a table.
            dtables = null;

            if (this.ExecuteSQLQueryToDataTable(tablename, ref dtables) > 0)
            {
                return iret;
            }
            else
            {
                if (dtables.Rows.Count > 0)
                {
                    iret = (int)PUBCON.DBFIND.FOUND;
                }
                else
                {
                    iret = (int)PUBCON.DBFIND.NOT_FOUND;
                }
            }

            return iret;
        }

        /// <summary>
        /// Mencari data pada db untuk field =value AND field2 =value2. 
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="field1"></param>
        /// <param name="ovalue1"></param>
        /// <param name="field2"></param>
        /// <param name="ovalue2"></param>
        /// <returns></returns>
        public int FoundOnTable(string tablename, string field1, Object ovalue1, string field2, Object ovalue2)
        {
            string _com = string.Format(PUBCON.TEMPCOMMAND_FIT, tablename, field1, field2);
            this.SQLCommand = _com;
            this.AddParameter(PUBCON.PARAMETER_INQUIRY_VALUE1, ovalue1);
            this.AddParameter(PUBCON.PARAMETER_INQUIRY_VALUE2, ovalue2);

            int iret = -1;
            DataTable dtables = new DataTable();
            dtables.TableName = tablename;
            dtables = null;

            if (this.ExecuteSQLQueryToDataTable(tablename, ref dtables) > 0)
            {
                return iret;
            }
            else
            {
                if (dtables.Rows.Count > 0)
                {
                    iret = (int)PUBCON.DBFIND.FOUND;
                }
                else
                {
                    iret = (int)PUBCON.DBFIND.NOT_FOUND;
                }
            }

            return iret;
        } 
        #endregion
        #endregion
    }
}
