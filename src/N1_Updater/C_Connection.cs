/*
 * Plain holder for one connection's name, server, database, username and password, shared by
 * reference.
 */
namespace N1_Updater
{
    public class C_Connection
    {
        public string ConnectionName { get; set; }
        public string Server { get; set; }
        public string Database { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
