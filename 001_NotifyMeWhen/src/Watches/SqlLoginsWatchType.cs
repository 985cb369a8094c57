/*
 * Describes the sql.logins watch type: its title, the email description, two default numbers, its
 * three fields and the help text. It also creates a SqlLoginsRuntime for a config. The fields are
 * the server, whether the securityadmin and serveradmin roles are watched too, and whether login
 * names appear in the email.
 */
using System;
using System.Collections.Generic;
using NotifyMeWhen.Monitoring;

namespace NotifyMeWhen.Watches
{
    public sealed class SqlLoginsWatchType : IWatchType
    {
        public string Type => "sql.logins";
        public WatchTypeInfo GetInfo() => new(Type, "SQL Server: new login or sysadmin", "Email when a new login is created on a SQL Server, someone joins the sysadmin role, the sa login is switched on, or a disabled login is re-enabled.", 300, 30, new List<WatchField>
        {
            SqlWatchFields.Server(),
            new("WatchOtherAdminRoles", "Also watch the securityadmin and serveradmin roles", "Bool", "true", null, "securityadmin can create logins and grant rights; serveradmin can change server settings.", false, null, null),
            new("IncludeNames", "Include the login names in the email", "Bool", "false", null, "Login names are personal data and leave this PC through the SOLMEVIO email relay. Off: the email only says how many, and which kind of change.", false, null, null)
        }, "Compares the server's logins and role members with the last look (SQL logins, Windows logins and groups). Someone added to sysadmin is the most important alert. Logins already there when the watch starts are not reported. The login needs VIEW ANY DEFINITION (or sysadmin) to see every login.");
        /// <summary>
        /// Returns null for every config, so this method rejects no settings.
        /// </summary>
        public string Validate(WatchConfig config) => null;
        public IWatchRuntime CreateRuntime(WatchConfig config) => new SqlLoginsRuntime(config, null);
    }
}
