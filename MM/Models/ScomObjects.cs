/*
 * Reads objects from an Operations Manager management group, either through the SDK's
 * ManagementGroup or by querying the database named by SiteGlobal.DBSvr and SiteGlobal.DBName
 * directly. It lists Windows computers, Unix computers, groups, classes and the instances of one
 * class, and looks up a single computer by principal name. The type also serves as the name/ID row
 * produced by the SQL and class-instance methods. Windows computer lists and the computer lookup
 * drop any display name listed in the comma-separated SiteGlobal.MSServers setting.
 */
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Monitoring;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace MM.Models
{
    public class ScomObjects
    {
        /// <summary>
        /// Display text of the object; for class instances it may carry " | " and the object's
        /// path.
        /// </summary>
        public string objname { get; set; }
        /// <summary>
        /// Object ID kept as text, as read from the database or from Guid.ToString().
        /// </summary>
        public string objguid { get; set; }

        /// <summary>
        /// Returns every Windows Computer instance, sorted ascending by DisplayName on the server
        /// side, minus the servers listed in MSServers.
        /// </summary>
        public static List<EnterpriseManagementObject> GetWindowsComputers(ManagementGroup mg)
        {
            ManagementPackClass WindowsComputerclass = mg.EntityTypes.GetClass(SystemMonitoringClass.WindowsComputer);
            List<EnterpriseManagementObject> allObjects;
            {
                List<EnterpriseManagementObject> ret = new List<EnterpriseManagementObject>();
                ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                EnterpriseManagementObjectGenericProperty mpSortProperty = new EnterpriseManagementObjectGenericProperty(EnterpriseManagementObjectGenericPropertyName.DisplayName);
                options.AddSortProperty(mpSortProperty, SortingOrder.Ascending);

                IObjectReader<EnterpriseManagementObject> allObject;
                allObject = mg.EntityObjects.GetObjectReader<EnterpriseManagementObject>(WindowsComputerclass, options);
                // AddRange enumerates the reader to the end, so all objects are loaded into memory
                // before filtering.
                ret.AddRange(allObject);

                allObjects = ret;

            }
            // Entries are split on commas without trimming, and each is compared
            // case-insensitively with the whole display name; with "ms1, ms2" the second entry
            // keeps its leading space and removes nothing.
            string[] toks = SiteGlobal.MSServers.Split(',');
            for (int i = 0; i < toks.Length; i++)
            {
                string oneServer = toks[i];
                allObjects.RemoveAll(x => x.DisplayName.ToLower() == oneServer.ToLower());

            }
            return allObjects;
        }
        public static List<ScomObjects> GetWindowsComputersSQL()
        {
            // Integrated Security makes the connection use the Windows identity of the running
            // process.
            string connectionString = "Server=" + SiteGlobal.DBSvr + ";Database=" + SiteGlobal.DBName + ";Integrated Security=SSPI";
            List<ScomObjects> objlist = new List<ScomObjects>();
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            // Selects the distinct Id and DisplayName of non-deleted entities whose type is, or
            // derives from, the given base type ID, ordered by name. NOLOCK reads without taking
            // shared locks, so rows being changed may be read uncommitted.
            string sqlString = "SELECT DISTINCT Id,DisplayName FROM dbo.EnterpriseManagementObjectView AS SourceView  INNER JOIN " +
            "(SELECT DISTINCT [BaseManagedEntityId] FROM dbo.[TypedManagedEntity] TME WITH(NOLOCK) " +
               "JOIN [dbo].[DerivedManagedTypes] DT ON DT.[DerivedTypeId] = TME.[ManagedTypeId] " +
               "WHERE DT.[BaseTypeId] = 'EA99500D-8D52-FC52-B5A5-10DCD1E9D2BD' AND TME.IsDeleted = 0) " +
           " AS ManagedTypeIdForManagedEntitiesByManagedTypeAndDerived ON ManagedTypeIdForManagedEntitiesByManagedTypeAndDerived.[BaseManagedEntityId] = SourceView.[BaseManagedEntityId] " +
           "ORDER BY DisplayName";
            SqlDataReader reader = null;
            SqlCommand command = new SqlCommand(sqlString, connection);
            reader = command.ExecuteReader();
            while (reader.Read())
            {
                objlist.Add(new ScomObjects { objname = reader["DisplayName"].ToString(), objguid = reader["Id"].ToString() });
            }
            connection.Close();
            // Same MSServers filtering as the SDK version, so both sources give the same set of
            // Windows computers.
            string[] toks = SiteGlobal.MSServers.Split(',');
            for (int i = 0; i < toks.Length; i++)
            {
                string oneServer = toks[i];
                objlist.RemoveAll(x => x.objname.ToLower() == oneServer.ToLower());

            }
            return objlist;
        }
        /// <summary>
        /// Same loading as GetWindowsComputers for the Unix Computer class, but nothing is filtered
        /// out.
        /// </summary>
        public static List<EnterpriseManagementObject> GetUnixComputers(ManagementGroup mg)
        {
            ManagementPackClass UnixComputerclass = mg.EntityTypes.GetClass(SystemMonitoringClass.UnixComputer);
            List<EnterpriseManagementObject> allObjects;
            {
                List<EnterpriseManagementObject> ret = new List<EnterpriseManagementObject>();
                ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                EnterpriseManagementObjectGenericProperty mpSortProperty = new EnterpriseManagementObjectGenericProperty(EnterpriseManagementObjectGenericPropertyName.DisplayName);
                options.AddSortProperty(mpSortProperty, SortingOrder.Ascending);

                IObjectReader<EnterpriseManagementObject> allObject;
                allObject = mg.EntityObjects.GetObjectReader<EnterpriseManagementObject>(UnixComputerclass, options);
                ret.AddRange(allObject);

                allObjects = ret;
            }
            return allObjects;
        }
        /// <summary>
        /// SQL counterpart for Unix computers: same query with a different base type ID and no
        /// MSServers filtering.
        /// </summary>
        public static List<ScomObjects> GetUnixComputersSQL()
        {
            string connectionString = "Server=" + SiteGlobal.DBSvr + ";Database=" + SiteGlobal.DBName + ";Integrated Security=SSPI";
            List<ScomObjects> objlist = new List<ScomObjects>();
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            string sqlString = "SELECT DISTINCT Id,DisplayName FROM dbo.EnterpriseManagementObjectView AS SourceView INNER JOIN " +
                 "(SELECT DISTINCT [BaseManagedEntityId] FROM dbo.[TypedManagedEntity] TME WITH(NOLOCK) " +
                    "JOIN [dbo].[DerivedManagedTypes] DT ON DT.[DerivedTypeId] = TME.[ManagedTypeId] " +
                    "WHERE DT.[BaseTypeId] = '360E5A02-BC9E-0000-2614-1972E304088A' AND TME.IsDeleted = 0) " +
                "AS ManagedTypeIdForManagedEntitiesByManagedTypeAndDerived ON ManagedTypeIdForManagedEntitiesByManagedTypeAndDerived.[BaseManagedEntityId] = SourceView.[BaseManagedEntityId] " +
                "ORDER BY DisplayName";
            SqlDataReader reader = null;
            SqlCommand command = new SqlCommand(sqlString, connection);
            reader = command.ExecuteReader();
            while (reader.Read())
            {
                objlist.Add(new ScomObjects { objname = reader["DisplayName"].ToString(), objguid = reader["Id"].ToString() });
            }
            connection.Close();
            return objlist;
        }
        /// <summary>
        /// Groups are sorted in memory by OrderBy after loading, not by a server-side sort option.
        /// </summary>
        public static List<EnterpriseManagementObject> GetGroups(ManagementGroup mg)
        {
            ManagementPackClass groupClass = mg.EntityTypes.GetClass(SystemClass.Group);
            List<EnterpriseManagementObject> allObjects;
            {
                List<EnterpriseManagementObject> ret = new List<EnterpriseManagementObject>();
                ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                IObjectReader<EnterpriseManagementObject> allObject;
                allObject = mg.EntityObjects.GetObjectReader<EnterpriseManagementObject>(groupClass, options);
                ret.AddRange(allObject);
                allObjects = ret.OrderBy(o => o.DisplayName).ToList();
                return allObjects;
            }
        }
        /// <summary>
        /// SQL counterpart for groups; same query shape as the computer queries, with no filtering
        /// afterwards.
        /// </summary>
        public static List<ScomObjects> GetGroupsSQL()
        {
            string connectionString = "Server=" + SiteGlobal.DBSvr + ";Database=" + SiteGlobal.DBName + ";Integrated Security=SSPI";
            List<ScomObjects> objlist = new List<ScomObjects>();
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            string sqlString = "SELECT DISTINCT Id,DisplayName FROM dbo.EnterpriseManagementObjectView AS SourceView INNER JOIN " +
                 "(SELECT DISTINCT [BaseManagedEntityId] FROM dbo.[TypedManagedEntity] TME WITH(NOLOCK) " +
                    "JOIN [dbo].[DerivedManagedTypes] DT ON DT.[DerivedTypeId] = TME.[ManagedTypeId] " +
                    "WHERE DT.[BaseTypeId] = 'D0B32736-5344-2FCC-74B3-F72DC64EF572' AND TME.IsDeleted = 0) " +
                "AS ManagedTypeIdForManagedEntitiesByManagedTypeAndDerived ON ManagedTypeIdForManagedEntitiesByManagedTypeAndDerived.[BaseManagedEntityId] = SourceView.[BaseManagedEntityId] " +
                "ORDER BY DisplayName";
            SqlDataReader reader = null;
            SqlCommand command = new SqlCommand(sqlString, connection);
            reader = command.ExecuteReader();
            while (reader.Read())
            {
                objlist.Add(new ScomObjects { objname = reader["DisplayName"].ToString(), objguid = reader["Id"].ToString() });
            }
            connection.Close();
            return objlist;
        }
        /// <summary>
        /// All classes known to the management group, sorted in memory by DisplayName.
        /// </summary>
        public static List<ManagementPackClass> GetClasses(ManagementGroup mg)
        {
            return mg.EntityTypes.GetClasses()
                .OrderBy(o => o.DisplayName).ToList();
        }
        public static List<ScomObjects> GetClassObjects(string currentClassId, ManagementGroup mg)
        {
            List<ScomObjects> objs = new List<ScomObjects>();
            // new Guid throws FormatException when the text is not a GUID and
            // ArgumentNullException when it is null.
            ManagementPackClass currentClass = mg.EntityTypes.GetClass(new Guid(currentClassId));
            List<EnterpriseManagementObject> allObjects;
            {
                List<EnterpriseManagementObject> ret = new List<EnterpriseManagementObject>();

                ObjectQueryOptions options = new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All);
                EnterpriseManagementObjectGenericProperty mpSortProperty = new EnterpriseManagementObjectGenericProperty(EnterpriseManagementObjectGenericPropertyName.DisplayName);
                options.AddSortProperty(mpSortProperty, SortingOrder.Ascending);

                IObjectReader<EnterpriseManagementObject> allObject;
                allObject = mg.EntityObjects.GetObjectReader<EnterpriseManagementObject>(currentClass, options);
                ret.AddRange(allObject);

                allObjects = ret;
            }
            foreach (var obj in allObjects)
            {
                string dispname = "";
                // The path is appended so instances that share a display name can be told apart;
                // an object "C:" with path "SRV01" becomes "C: | SRV01".
                if (obj.Path != null)
                    dispname = obj.DisplayName + " | " + obj.Path;
                else
                    dispname = obj.DisplayName;
                objs.Add(new ScomObjects { objname = dispname, objguid = obj.Id.ToString() });
            }
            return objs;
        }
        /// <summary>
        /// Finds a computer whose PrincipalName equals serverName, looking in both the Windows and
        /// Unix computer classes. Windows results are added first, so when both classes match, the
        /// Windows object is returned.
        /// </summary>
        public static MonitoringObject GetComputerObject(string serverName, ManagementGroup mg)
        {
            ManagementPackClass WindowsComputerclass = mg.EntityTypes.GetClass(SystemMonitoringClass.WindowsComputer);
            ManagementPackClass UnixComputerclass = mg.EntityTypes.GetClass(SystemMonitoringClass.UnixComputer);
            // Single quotes are doubled so the name stays one string literal in the criteria:
            // O'Neil becomes 'O''Neil'. A null name becomes '' and matches nothing.
            string criteriastringagent = "PrincipalName = '" + (serverName ?? "").Replace("'", "''") + "'";
            ReadOnlyCollection<MonitoringObject> agentsWindows = mg.GetMonitoringObjects(new MonitoringObjectCriteria(criteriastringagent, WindowsComputerclass));
            ReadOnlyCollection<MonitoringObject> agentsUnix = mg.GetMonitoringObjects(new MonitoringObjectCriteria(criteriastringagent, UnixComputerclass));
            List<MonitoringObject> all = new List<MonitoringObject>();
            foreach (MonitoringObject agent in agentsWindows)
            {
                all.Add(agent);
            }
            foreach (MonitoringObject agent in agentsUnix)
            {
                all.Add(agent);
            }
            string[] toks = SiteGlobal.MSServers.Split(',');
            for (int i = 0; i < toks.Length; i++)
            {
                string oneServer = toks[i];
                // The exclusion compares DisplayName, not PrincipalName, in the same untrimmed,
                // case-insensitive way as above.
                all.RemoveAll(x => x.DisplayName.ToLower() == oneServer.ToLower());
            }
            // When nothing is left after filtering, an exception is thrown instead of returning
            // null.
            if (all.Count < 1)
                throw new Exception(" Computer not Found");
            return all[0];
        }
        public static int GetAgentCount()
        {
            // Opens a new connection to SiteGlobal.MSServer for this one count; using disposes it
            // even if the call throws.
            using (ManagementGroup mg = new ManagementGroup(SiteGlobal.MSServer))
            {
                return mg.Administration.GetAllAgentManagedComputers().Count;
            }
        }

    }
}
