/*
 * Reads the saved connection once, at construction, from a per-user registry key into
 * SelectedConnection. Every missing value becomes an empty string, so callers can test lengths
 * without null checks. F_GetDatabaseAndUser may later overwrite that same C_Connection object in
 * place. ConnectStringCommon and Munge read it on each call, so they use whatever was entered last
 * rather than what the registry holds.
 */
using System;
using System.Data.Common;
using System.Text;
using Microsoft.Win32;

namespace N1_Updater
{
    /// <summary>
    /// The database connection that the Excel add-in saved in the registry.
    /// </summary>
    public class C_DbSetup
    {
        public C_Connection SelectedConnection { get; private set; }
        public bool IsSqlServer { get; private set; }
        public string DefaultTemplates { get { return SwUpdate.GetDefaultTemplatesDirectory(); } }

        public C_DbSetup()
        {
            ModifyRegistry oReg = new ModifyRegistry();
            oReg.BaseRegistryKey = Registry.CurrentUser;
            oReg.SubKey = @"SOFTWARE\VB and VBA Program Settings\Lorlanex\Narrative Software";
            SelectedConnection = new C_Connection();
            SelectedConnection.ConnectionName = oReg.Read("Connection Name") ?? "";
            SelectedConnection.Server = oReg.Read("Server") ?? "";
            SelectedConnection.Database = oReg.Read("Database") ?? "";
            SelectedConnection.Username = oReg.Read("Username") ?? "";
            SelectedConnection.Password = oReg.Read("Password") ?? "";
            // False when the value is missing or holds anything other than that exact text.
            IsSqlServer = oReg.Read("Database Type") == "SQL Server";
        }

        /// <summary>
        /// A connection string that both MySqlConnection and SqlConnection accept.
        /// </summary>
        public string ConnectStringCommon()
        {
            // The builder quotes values that contain separators such as ';', so a password with
            // one stays a single value.
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder["Server"] = SelectedConnection.Server;
            builder["Database"] = SelectedConnection.Database;
            builder["User ID"] = SelectedConnection.Username;
            builder["Password"] = SelectedConnection.Password;
            return builder.ConnectionString;
        }

        /// <summary>
        /// The Status parameter of N1User_ExcelGet3: the username, Base64-encoded from UTF-8.
        /// </summary>
        public string Munge()
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(SelectedConnection.Username));
        }
    }
}
