/*
 * Holds a database server name and database name as two settable strings.
 */
namespace MMConfig
{
    public class DBInfo
    {
        public string DatabaseServerName { get; set; }
        public string DatabaseName { get; set; }
    }
}
