namespace Pelvonor.Database
{
    public partial class XConnection
    {
        // {0} host, {1} user, {2} password, {3} database, {4} port
        private const string ConnectionStringDefaultFormatNpgsql = "Host={0};Username={1};Password={2};Database={3};Port={4}";
    }
}
