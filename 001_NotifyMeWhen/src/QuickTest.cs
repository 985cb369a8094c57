/*
 * Runs a SQL Server query that reports the current and original login names, using integrated
 * security under an access token from ImpersonateLogin built from fixed credentials, with a
 * 30-second timeout.
 */
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SOLMEVIO.Tools;
using TelteFen.Tools;
using static TelteFen.Tools.Util;

namespace NotifyMeWhen
{
public static class QuickTest
{


// Add to your startup (e.g., Program.cs) before launching the service
public static async void RunImpersonationTest()
{
   SQLServerConn component = new SQLServerConn();
   StringBuilder Query = new StringBuilder();
   Query.ClearAppend("Select Current_User, SUser_SName(), System_User, Original_Login();");
   string user = "testuser";
   string domain = "Administrator";
   string pass = "<password>";

   // The returned handle is passed to rGetDataTable along with the query, so the query runs with
   // that token.
   SafeAccessTokenHandle badge = ImpersonateLogin(user, domain, pass);

   component.SQLServerName = "sql01.example";
   component.AuthenticationType = AuthType.IntegratedSecurity;
   component.ConnectionTimeOut = 30;
   var dt = SQLData.rGetDataTable(component.ConnectionString(), Query.ToString(), badge, 30);

}
}
}
