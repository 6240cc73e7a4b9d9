/*
 * Keeps one static database connection for the whole program. OpenConnection creates and opens it,
 * other code reads Connection directly, and CloseConnection closes it.
 */
using System;
using System.Data;

using Pelvonor.Database;

/**
 * Database connections
 */

internal sealed class DatabaseContext
{
    public DatabaseContext()
    {
    }

    public static string ServerName = StringTable.att(1043521179);
    public static string DatabaseName = StringTable.att(1043521110);
    /**
     * Conexión a la Base de datos
     */

    public static XConnection Connection = null;

    /**
    * Apertura de la Base de datos
    * @out string as_error Reference Parameter for errors
    * @return bool  True si se logra el objetivo, False en otro caso
    */

    public static bool OpenConnection(out string as_error)
    {
        bool result = true;
        string err = string.Empty;
        as_error = string.Empty;
        // The connection is built from AppConfig values and replaces whatever the static field
        // held before.
        Connection = new XConnection(AppConfig.UserNameText, AppConfig.ServerPath, AppConfig.ServerPort, AppConfig.ServerHost, AppConfig.RetryDelay, false);
        // On failure the connection is closed and set to null, the method returns false and
        // as_error carries the driver message after a fixed prefix.
        if (Connection.OpenDB(out err) != 0)
        {
            result = false;
            Connection.CloseDB();
            Connection = null;
            as_error = StringTable.att(1043521496) + err;
        }
        ex lx = new ex(Connection);
        lx.auy();
        return result;
    }
    public static void CloseConnection()
    {
        // Requires an open connection; when Connection is null this throws NullReferenceException.
        Connection.CloseDB();
        Connection = null;
    }
    public static string GetUserName()
    {
        string cd = string.Empty;

        if (Connection == null) return cd;

        XData dtData = new XData(Connection);
        dtData.SQLCommand = StringTable.att(1043521477);
        System.Data.DataTable dtTable = null;
        // A query failure returns the empty string, as does a missing connection.
        if (dtData.ExecuteSQLQueryToDataTable(StringTable.att(1043521505), ref dtTable, true) > 0)
            return cd;
        // When the query returns several rows, the last one wins.
        foreach (System.Data.DataRow dr in dtTable.Rows)
        {
            cd = Convert.ToString(dr[StringTable.att(1043521519)]);
        }
        return cd;
    }
}
