using System;
using Npgsql;
using Pelvonor.Database;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The local PostgreSQL server of .ci/run (127.0.0.1:5432, postgres/postgres): a fresh database
/// for each test, which becomes the business session of the program.
/// </summary>
internal static class TestDatabase
{
    public const string Host = "127.0.0.1";
    public const int Port = 5432;
    public const string User = "postgres";
    public const string Password = "postgres";

    public static string Create(params string[] statements)
    {
        string name = "lstest_" + Guid.NewGuid().ToString("N");
        Run("postgres", "CREATE DATABASE " + name);
        foreach (string statement in statements)
        {
            Run(name, statement);
        }
        AppConfig.ServerHost = Host;
        AppConfig.RetryDelay = Port;
        AppConfig.ServerPath = User;
        AppConfig.ServerPort = Password;
        AppConfig.UserNameText = name;
        return name;
    }

    public static XConnection Open(string name)
    {
        XConnection connection = new XConnection(name, User, Password, Host, Port, false);
        Assert.Equal(0, connection.OpenDB());
        DatabaseContext.Connection = connection;
        return connection;
    }

    public static void Run(string database, string sql)
    {
        using (NpgsqlConnection connection = new NpgsqlConnection("Host=" + Host + ";Port=" + Port + ";Username=" + User + ";Password=" + Password + ";Database=" + database))
        {
            connection.Open();
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
