/*
 * Prepares the local SQLite database at start-up. CheckDeployLocalDatabase stores the read-write
 * and read-only connection strings in static fields, then creates missing tables, and
 * CheckDBIntegrity logs listed tables that hold no rows. Every database step opens its own
 * short-lived connection while holding Helpers.dbLock, which is released in a finally block, so
 * each step is serialized with any other code that takes the same lock, but other lock holders may
 * run between two steps. The Create_ methods follow one pattern: an optional drop gated by
 * DropFirst, a create-if-not-exists, and, for some tables, a column added when missing, so
 * repeated runs keep an existing schema.
 */
using Microsoft.Data.Sqlite;

using SOLMEVIO.Tools;

using TelteFen.Tools;

using System.Data;
using System.Linq;
using System.Text;

namespace NotifyMeWhen
{
/// <summary>  Use at start-up to ensure db availability</summary>
public static class LocalDBDeploy
{
   /// <summary>
   /// Counts rows through cStr rather than the static ConnString, so it can run before
   /// CheckDeployLocalDatabase. Tables with zero rows are gathered and logged in one error entry.
   /// Any exception, such as a missing table, is logged as fatal and ends the loop, so later tables
   /// are not checked.
   /// </summary>
   public static async Task CheckDBIntegrity(string cStr)
   {
      List<string> lstIssues = [];

      List<string> lstTables = [];

      StringBuilder sb = new StringBuilder();

      try
         {
         // The list holds only Company, so the loop runs once.
         lstTables.Add("Company");

         foreach (string tableName in lstTables)
            {
            int rowCount = 0;
            // The lock is taken per table and released in finally even when the count throws, so a
            // failure never leaves it held.
            await Helpers.dbLock.WaitAsync();
            try
               {
               using (SqliteConnection cnn = new SqliteConnection(cStr))
                  {
                  cnn.Open();
                  // The table name is interpolated into the SQL, so every name in lstTables must
                  // be a valid identifier.
                  rowCount = SQLDataMSLite.ExecuteScaler_Int(cnn, $"Select Count(*) from {tableName};");
                  }
               }
            finally
               {
               Helpers.dbLock.Release();
               }

            // A zero count only marks an issue; the method logs it and neither throws nor returns
            // a result.
            if (rowCount == 0)
               {
               lstIssues.Add(tableName);
               }
            }

         if (lstIssues.Count > 0)
            {
            Serilog.Log.Error("CheckDBIntegrity [Issue(s) Detected] {IssuesList} {DBConnectionString}", lstIssues, cStr);
            }

         }
         catch (Exception ex)
         {
         Serilog.Log.Fatal(ex, $"Exception [CheckDBIntegrity]");
         }

      return;
   }
   /// <summary>
   /// Must run before the Create_ and Load_ methods, which read ConnString and ConnString_ReadOnly.
   /// An empty cStr takes both strings from settings, the read-only one through the true argument;
   /// any other value is used for both. Each table creation is wrapped separately, so a failure in
   /// the first still lets the second run.
   /// </summary>
   public static async Task CheckDeployLocalDatabase(string cStr = "", bool Load = true)
   {
      if(cStr == string.Empty)
         {
         ConnString = Settings.x.LocalDBConnString();
         ConnString_ReadOnly = Settings.x.LocalDBConnString(true);
         }
      else
         {
         ConnString = ConnString_ReadOnly = cStr;
         }

      try
         {
         await Create_SQLServerConfigs();
         }
         catch (Exception ex)
         {
         Serilog.Log.Fatal(ex, $"Exception [CheckDeployLocalDatabase - [SQLServerConfigs]");
         }

      try
         {
         await Create_WhenConfigs();
         }
         catch (Exception ex)
         {
         Serilog.Log.Fatal(ex, $"Exception [CheckDeployLocalDatabase - [WhenConfig]");
         }

      return;
   }

   /// <summary>
   /// Opens and closes one connection on the clean-up connection string and ignores any error; no
   /// table is read or written.
   /// </summary>
   public static void CleanUpFiles()
   {
      try
         {
         SqliteConnection cnn_test = new SqliteConnection(Settings.x.LocalDBConnString_CleanUp);
         cnn_test.Open();
         cnn_test.Close();
         }
         catch { }

      return;
   }
   /// <summary>
   /// Creates SQLServerConfigs only when it is absent, so an existing table keeps its old columns
   /// even if this column list changes.
   /// </summary>
   public static async Task Create_SQLServerConfigs()
   {
      StringBuilder Query = new StringBuilder();
      Query.Clear();
      Query.AppendLine(" create table  if not exists SQLServerConfigs( ");
      Query.AppendLine(" Id STRING PRIMARY KEY, ");
      Query.AppendLine(" ConfigName STRING, ");
      Query.AppendLine(" SQLServerName STRING, ");
      Query.AppendLine(" AuthType STRING, ");
      Query.AppendLine(" Domain STRING, ");
      Query.AppendLine(" LoginName STRING, ");
      Query.AppendLine(" Password STRING ");
      Query.AppendLine(" ); ");
      await Helpers.dbLock.WaitAsync();
      // Errors are logged here and not rethrown, so the caller's catch never sees them.
      try
         {
         using (SqliteConnection cnn = new SqliteConnection(ConnString))
            {
            cnn.Open();
            SQLDataMSLite.SQLExecute(cnn, Query.ToString());
            }
         }
      catch (Exception ex)
         {
         Serilog.Log.Fatal(ex, $"Exception [Create_SQLServerConfigs]");
         }
      finally
         {
         Helpers.dbLock.Release();
         }

      return;
   }
   /// <summary>
   /// Same pattern as Create_SQLServerConfigs, for the WhenConfigs table.
   /// </summary>
   public static async Task Create_WhenConfigs()
   {
      StringBuilder Query = new StringBuilder();
      Query.Clear();
      Query.AppendLine(" create table  if not exists WhenConfigs( ");
      Query.AppendLine(" Id STRING PRIMARY KEY, ");
      Query.AppendLine(" ConfigID STRING, ");
      Query.AppendLine(" WhenName STRING, ");
      Query.AppendLine(" Cron STRING, ");
      Query.AppendLine(" Active STRING ");
      Query.AppendLine(" ); ");
      await Helpers.dbLock.WaitAsync();
      try
         {
         using (SqliteConnection cnn = new SqliteConnection(ConnString))
            {
            cnn.Open();
            SQLDataMSLite.SQLExecute(cnn, Query.ToString());
            }
         }
      catch (Exception ex)
         {
         Serilog.Log.Fatal(ex, $"Exception [Create_WhenConfigs]");
         }
      finally
         {
         Helpers.dbLock.Release();
         }

      return;
   }
   /// <summary>
   /// This method has no catch, so a failed step propagates to the caller once the lock is
   /// released. After the table is created, SourceGuid is added only when ColumnExists reports it
   /// missing, so a table created without it gains it on the next run and the alter is never
   /// repeated.
   /// </summary>
   public static async Task Create_AccessLocations()
   {
      StringBuilder Query = new StringBuilder();
      // DropFirst is a static field set to false, so this branch runs only if the field is
      // changed.
      if (DropFirst)
         {
         Query.ClearAppend(" Drop Table If Exists AccessLocations; ");
         await Helpers.dbLock.WaitAsync();
         try
            {
            using (SqliteConnection cnn = new SqliteConnection(ConnString))
               {
               cnn.Open();
               SQLDataMSLite.SQLExecute(cnn, Query.ToString());
               }
            }
         finally
            {
            Helpers.dbLock.Release();
            }
         }
      Query.ClearAppend(" create table  if not exists AccessLocations( ");
      Query.Append(" LocationID       string PRIMARY KEY, ");
      Query.Append(" Location  STRING, ");
      Query.Append(" SortOrder    Int ");
      Query.Append(" ); ");
      await Helpers.dbLock.WaitAsync();
      try
         {
         using (SqliteConnection cnn = new SqliteConnection(ConnString))
            {
            cnn.Open();
            SQLDataMSLite.SQLExecute(cnn, Query.ToString());
            }
         }
      finally
         {
         Helpers.dbLock.Release();
         }
      // << Upgrade or New Column >>
      await Helpers.dbLock.WaitAsync();
      try
         {
         using (SqliteConnection cnn = new SqliteConnection(ConnString))
            {
            cnn.Open();
            // The check and the alter run on one connection under one lock hold, so no other lock
            // holder can add the column between them.
            if (SQLDataMSLite.ColumnExists(cnn, "AccessLocations", "SourceGuid") == false)
               {
               Query.ClearAppend(" Alter Table AccessLocations Add Column SourceGuid STRING; ");
               SQLDataMSLite.SQLExecute(cnn, Query.ToString());
               }
            }
         }
      finally
         {
         Helpers.dbLock.Release();
         }
      }
   /// <summary>
   /// Same three steps as Create_AccessLocations. AttendedID is INTEGER PRIMARY KEY AUTOINCREMENT,
   /// so SQLite assigns ids that are not reused after rows are deleted.
   /// </summary>
   public static async Task Create_Attended()
   {
      StringBuilder Query = new StringBuilder();
      if (DropFirst)
         {
         Query.ClearAppend(" Drop Table If Exists Attended; ");
         await Helpers.dbLock.WaitAsync();
         try
            {
            using (SqliteConnection cnn = new SqliteConnection(ConnString))
               {
               cnn.Open();
               SQLDataMSLite.SQLExecute(cnn, Query.ToString());
               }
            }
         finally
            {
            Helpers.dbLock.Release();
            }
         }

      Query.ClearAppend(" create table  if not exists Attended( ");
      Query.Append(" AttendedID  INTEGER  PRIMARY KEY AUTOINCREMENT, ");
      Query.Append(" Attended    STRING, ");
      Query.Append(" SortOrder Int ");
      Query.Append(" ); ");
      await Helpers.dbLock.WaitAsync();
      try
         {
         using (SqliteConnection cnn = new SqliteConnection(ConnString))
            {
            cnn.Open();
            SQLDataMSLite.SQLExecute(cnn, Query.ToString());
            }
         }
      finally
         {
         Helpers.dbLock.Release();
         }

      // << Upgrade or New Column >>
      await Helpers.dbLock.WaitAsync();
      try
         {
         using (SqliteConnection cnn = new SqliteConnection(ConnString))
            {
            cnn.Open();
            if (SQLDataMSLite.ColumnExists(cnn, "Attended", "SourceGuid") == false)
               {
               Query.ClearAppend(" Alter Table Attended Add Column SourceGuid STRING; ");
               SQLDataMSLite.SQLExecute(cnn, Query.ToString());
               }
            }
         }
      finally
         {
         Helpers.dbLock.Release();
         }
      }
   /// <summary>
   /// Same three steps as Create_AccessLocations, for City, which also has an Initial column
   /// declared Boolean.
   /// </summary>
   public static async Task Create_City()
   {
      StringBuilder Query = new StringBuilder();
      if (DropFirst)
         {
         Query.ClearAppend(" Drop Table If Exists City; ");
         await Helpers.dbLock.WaitAsync();
         try
            {
            using (SqliteConnection cnn = new SqliteConnection(ConnString))
               {
               cnn.Open();
               SQLDataMSLite.SQLExecute(cnn, Query.ToString());
               }
            }
         finally
            {
            Helpers.dbLock.Release();
            }
         }
      Query.ClearAppend(" create table  if not exists City( ");
      Query.Append(" CityID  String PRIMARY KEY, ");
      Query.Append(" Name    STRING, ");
      Query.Append(" SortOrder Int, ");
      Query.Append(" Initial Boolean");
      Query.Append(" ); ");
      await Helpers.dbLock.WaitAsync();
      try
         {
         using (SqliteConnection cnn = new SqliteConnection(ConnString))
            {
            cnn.Open();
            SQLDataMSLite.SQLExecute(cnn, Query.ToString());
            }
         }
      finally
         {
         Helpers.dbLock.Release();
         }
      // << Upgrade or New Column >>
      await Helpers.dbLock.WaitAsync();
      try
         {
         using (SqliteConnection cnn = new SqliteConnection(ConnString))
            {
            cnn.Open();
            if (SQLDataMSLite.ColumnExists(cnn, "City", "SourceGuid") == false)
               {
               Query.ClearAppend(" Alter Table City Add Column SourceGuid STRING; ");
               SQLDataMSLite.SQLExecute(cnn, Query.ToString());
               }
            }
         }
      finally
         {
         Helpers.dbLock.Release();
         }
      }
   /// <summary>
   /// Recognises the older Configs layout by an AUTOINCREMENT in its stored SQL. When it is found,
   /// that table is renamed to Configs_HOLD, a new Configs is created with ConfigID as a plain
   /// INTEGER PRIMARY KEY, and the rows are copied across. Finally, the ConfigID 1001 row is
   /// inserted with Value 'False' and a null UserGuid if it is absent.
   /// </summary>
   public static async Task Create_Configs()
   {
      StringBuilder Query = new StringBuilder();
      DataTable dt = new DataTable();

      bool OldVersion = false;
      if (DropFirst)
         {
         Query.ClearAppend(" Drop Table If Exists Configs; ");
         await Helpers.dbLock.WaitAsync();
         try
            {
            using (SqliteConnection cnn = new SqliteConnection(ConnString))
               {
               cnn.Open();
               SQLDataMSLite.SQLExecute(cnn, Query.ToString());
               }
            }
         finally
            {
            Helpers.dbLock.Release();
            }
         }

      // SQLite's LIKE ignores ASCII case, so AUTOINCREMENT matches however it is written. The
      // renamed Configs_HOLD still contains it, but its tbl_name differs, so later runs do not
      // migrate again.
      Query.ClearAppend(" SELECT * FROM sqlite_master WHERE sql LIKE '%AUTOINCREMENT%'  and tbl_name = 'Configs'; ");
      await Helpers.dbLock.WaitAsync();
      try
         {
         using (SqliteConnection cnn = new SqliteConnection(ConnString))
            {
            cnn.Open();
            dt = SQLDataMSLite.GetDataTable(cnn, Query);
            }

         // Any matching row marks the old layout. A fresh database, or one already migrated,
         // returns no rows.
         if (dt.Rows.Count != 0)
            {
            OldVersion = true;
            }
         }
      finally
         {
         Helpers.dbLock.Release();
         }
      // The rename must come before the create, or create if not exists would find the old table
      // and skip.
      if (OldVersion)
         {
         await Helpers.dbLock.WaitAsync();
         try
            {
            using (SqliteConnection cnn = new SqliteConnection(ConnString))
               {
               cnn.Open();
               SQLDataMSLite.SQLExecute(cnn, " Alter Table Configs Rename To Configs_HOLD ");
               }
            }
         finally
            {
            Helpers.dbLock.Release();
            }
         }
      Query.ClearAppend(" create table  if not exists Configs( ");
      Query.Append(" ConfigID INTEGER PRIMARY KEY, ");
      Query.Append(" Value    STRING, ");
      Query.Append(" UserGuid STRING ");
      Query.Append(" );");
      await Helpers.dbLock.WaitAsync();
      try
         {
         using (SqliteConnection cnn = new SqliteConnection(ConnString))
            {
            cnn.Open();
            SQLDataMSLite.SQLExecute(cnn, Query.ToString());
            }
         }
      finally
         {
         Helpers.dbLock.Release();
         }
      if (OldVersion)
         {
         // The copy keeps each row's old ConfigID value.
         Query.ClearAppend(" Insert Into Configs(ConfigID, Value, UserGuid) Select ConfigID, Value, UserGuid From Configs_HOLD; ");
         await Helpers.dbLock.WaitAsync();
         try
            {
            using (SqliteConnection cnn = new SqliteConnection(ConnString))
               {
               cnn.Open();
               SQLDataMSLite.SQLExecute(cnn, Query.ToString());
               }
            }
         finally
            {
            Helpers.dbLock.Release();
            }
         }

      Query.ClearAppend(" Select * From Configs Where ConfigID = 1001; ");
      await Helpers.dbLock.WaitAsync();
      try
         {
         using (SqliteConnection cnn = new SqliteConnection(ConnString))
            {
            cnn.Open();
            dt = SQLDataMSLite.GetDataTable(cnn, Query);
            }

         // The check and the insert share one lock hold, so two callers that take the lock in turn
         // cannot both find 1001 missing.
         if (dt.Rows.Count == 0)
            {
            Query.ClearAppend(" Insert Into Configs(ConfigID, Value, UserGuid) Values(1001,  'False', null); ");
            using (SqliteConnection cnn = new SqliteConnection(ConnString))
               {
               cnn.Open();
               SQLDataMSLite.SQLExecute(cnn, Query);
               }
            }
         }
      finally
         { Helpers.dbLock.Release(); }

      return;
   }

   #region Method(s)

   /// <summary>
   /// Replaces the whole table with a single row holding jsonString in its jsonObject column, then
   /// returns the row count read back. With OnlyIfEmpty, a table that already holds rows is left
   /// as is. The count is 1 after a load, and 0 after a logged failure or an exception.
   /// </summary>
   public static async Task<int> Load_TableAsJsonObject(string tableName, string jsonString, bool OnlyIfEmpty = false)
   {
      // Stays 0 if anything throws before the final count.
      int loadedRowCount = 0;

      //Load Model
      try
         {
         // Wraps the name in double quotes and doubles any embedded quote; for example, Ta"x
         // becomes "Ta""x".
         string safeTable = "\"" + tableName.Replace("\"", "\"\"") + "\"";
         await Helpers.dbLock.WaitAsync();
         try
            {
            using (SqliteConnection cnn = new SqliteConnection(ConnString))
               {
               cnn.Open();
               // With OnlyIfEmpty, the count and the replacement share one lock hold. A table that
               // already has rows is left alone, and its existing count is returned later, which
               // can be above 1.
               if (!OnlyIfEmpty || SQLDataMSLite.ExecuteScaler_Int(cnn, $" Select Count(*) From {safeTable};") == 0)
                  {
                  // The delete and the insert go in one SQLExecute call, so the table needs a
                  // jsonObject column. The JSON text is placed inside single quotes after
                  // ToDBString.
                  SQLDataMSLite.SQLExecute(cnn, $"  Delete From {safeTable};  Insert Into {safeTable}(jsonObject) Select '{jsonString.ToDBString()}'; ");
                  }
               }
            }
         finally
            {
            Helpers.dbLock.Release();
            }

         // The lock is released and taken again, so the count sees any writes other lock holders
         // made in between.
         await Helpers.dbLock.WaitAsync();
         try
            {
            // This count is the only place that uses the read-only connection string.
            using (SqliteConnection cnn = new SqliteConnection(ConnString_ReadOnly))
               {
               cnn.Open();
               loadedRowCount = SQLDataMSLite.ExecuteScaler_Int(cnn, $" Select Count(*) From {safeTable};");
               }
            }
         finally
            {
            Helpers.dbLock.Release();
            }

         // Zero rows after the step means nothing landed; the log also records the JSON text.
         if (loadedRowCount == 0)
            {
            Serilog.Log.Fatal("[Load_TableAsJsonObject] MasterFileLoad Failed {TableName} {loadedRowCount} {jsonString}", tableName, loadedRowCount, jsonString);
            }
         }
         catch (Exception ex)
         {
         Serilog.Log.Fatal(ex, "Exception [Load_TableAsJsonObject] {TableName} {jsonString}", tableName, jsonString);
         }

      return loadedRowCount;
   }
   public static string ReadResourceFile(string path) { return string.Empty; }

   #endregion

   #region Data Element(s)

   /// <summary>
   /// Gates the drop step in Create_AccessLocations, Create_Attended, Create_City and
   /// Create_Configs; while it is false, those methods keep existing data.
   /// </summary>
   static bool DropFirst = false;
   /// <summary>
   /// Both strings start empty and are set only by CheckDeployLocalDatabase. ConnString serves
   /// every write, and ConnString_ReadOnly serves only the count in Load_TableAsJsonObject.
   /// </summary>
   private static string ConnString = string.Empty;
   private static string ConnString_ReadOnly = string.Empty;
   #endregion
}
}
