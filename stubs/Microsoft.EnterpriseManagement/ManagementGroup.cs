// Stand-in for SCOM's SDK (Microsoft.EnterpriseManagement) and its management server, which no registry
// serves and which don't run here. The inventory (management servers, agent-managed computers, classes and
// their objects) comes from the XML file named by the environment variable SCOM_STANDIN (sample data:
// sample-inventory.xml beside this file). What the programs change is kept in memory for the life of the
// process. Only the members that the project's programs call are here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Exceptions;
using Microsoft.EnterpriseManagement.Monitoring;

namespace Microsoft.EnterpriseManagement
{
    public class ManagementGroup : IDisposable
    {
        internal readonly List<ManagementPackClass> Classes = new List<ManagementPackClass>();
        internal readonly List<MonitoringObject> Objects = new List<MonitoringObject>();

        /// <summary>
        /// serverName is ignored, and every instance loads the file that SCOM_STANDIN names again,
        /// unlike the SDK, which connects to the named management server. A missing or unreadable
        /// file gives ServerDisconnectedException.
        /// </summary>
        public ManagementGroup(string serverName)
        {
            var path = Environment.GetEnvironmentVariable("SCOM_STANDIN");
            XElement inventory;
            try
            {
                inventory = XDocument.Load(path).Root;
            }
            catch (Exception ex)
            {
                throw new ServerDisconnectedException("No SCOM inventory: SCOM_STANDIN names no readable file (" + path + "). " + ex.Message, ex);
            }
            foreach (var cls in inventory.Elements("class"))
            {
                var classId = new Guid((string)cls.Attribute("id"));
                Classes.Add(new ManagementPackClass { Id = classId, DisplayName = (string)cls.Attribute("name") });
                foreach (var obj in cls.Elements("object"))
                {
                    var id = new Guid((string)obj.Attribute("id"));
                    var monitoringObject = Objects.FirstOrDefault(o => o.Id == id);
                    if (monitoringObject == null)
                    {
                        monitoringObject = new MonitoringObject(id, (string)obj.Attribute("name"), (string)obj.Attribute("path"), (string)obj.Attribute("principalName"));
                        Objects.Add(monitoringObject);
                    }
                    monitoringObject.ClassIds.Add(classId);
                }
            }
            Administration = new ManagementGroupAdministration(
                inventory.Elements("managementServer").Select(e => new ManagementServer { DisplayName = (string)e.Attribute("name") }).ToList(),
                inventory.Elements("agentManagedComputer").Select(e => new AgentManagedComputer { DisplayName = (string)e.Attribute("name") }).ToList());
            EntityTypes = new EntityTypesManagement(this);
            EntityObjects = new EntityObjectsManagement(this);
        }

        public ManagementGroupAdministration Administration { get; private set; }

        public EntityTypesManagement EntityTypes { get; private set; }

        public EntityObjectsManagement EntityObjects { get; private set; }

        public ReadOnlyCollection<MonitoringObject> GetMonitoringObjects(MonitoringObjectCriteria criteria)
        {
            return Objects.Where(criteria.Matches).ToList().AsReadOnly();
        }

        public MonitoringObject GetMonitoringObject(Guid id)
        {
            var found = Objects.FirstOrDefault(o => o.Id == id);
            if (found == null) throw new ObjectNotFoundException("No monitoring object has the id " + id);
            return found;
        }

        /// <summary>
        /// Does nothing here, whereas the SDK's Dispose closes the connection to the management
        /// server.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementServer
    {
        public string DisplayName { get; internal set; }
    }

    public class AgentManagedComputer
    {
        public string DisplayName { get; internal set; }
    }

    public class ManagementGroupAdministration
    {
        private readonly IList<ManagementServer> managementServers;
        private readonly IList<AgentManagedComputer> agentManagedComputers;

        internal ManagementGroupAdministration(IList<ManagementServer> managementServers, IList<AgentManagedComputer> agentManagedComputers)
        {
            this.managementServers = managementServers;
            this.agentManagedComputers = agentManagedComputers;
        }

        public ReadOnlyCollection<ManagementServer> GetAllManagementServers()
        {
            return new ReadOnlyCollection<ManagementServer>(managementServers);
        }

        public ReadOnlyCollection<AgentManagedComputer> GetAllAgentManagedComputers()
        {
            return new ReadOnlyCollection<AgentManagedComputer>(agentManagedComputers);
        }
    }

    public class EntityTypesManagement
    {
        private readonly ManagementGroup group;

        internal EntityTypesManagement(ManagementGroup group)
        {
            this.group = group;
        }

        public ManagementPackClass GetClass(Guid id)
        {
            var found = group.Classes.FirstOrDefault(c => c.Id == id);
            if (found == null) throw new ObjectNotFoundException("No class has the id " + id);
            return found;
        }

        public IList<ManagementPackClass> GetClasses()
        {
            return group.Classes.AsReadOnly();
        }
    }

    public class EntityObjectsManagement
    {
        private readonly ManagementGroup group;

        internal EntityObjectsManagement(ManagementGroup group)
        {
            this.group = group;
        }

        public IObjectReader<T> GetObjectReader<T>(ManagementPackClass managementPackClass, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject
        {
            return new ObjectReader<T>(queryOptions.Sort(group.Objects.Where(o => o.ClassIds.Contains(managementPackClass.Id)).Cast<T>()));
        }

        public IObjectReader<T> GetObjectReader<T>(MonitoringObjectGenericCriteria criteria, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject
        {
            return new ObjectReader<T>(queryOptions.Sort(group.Objects.Where(criteria.Matches).Cast<T>()));
        }
    }
}

namespace Microsoft.EnterpriseManagement.Exceptions
{
    public class ServerDisconnectedException : Exception
    {
        public ServerDisconnectedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.EnterpriseManagement.Configuration
{
    public class ManagementPackClass
    {
        public Guid Id { get; internal set; }
        public string DisplayName { get; internal set; }
    }

    public static class SystemMonitoringClass
    {
        public static readonly Guid WindowsComputer = new Guid("EA99500D-8D52-FC52-B5A5-10DCD1E9D2BD");
        public static readonly Guid UnixComputer = new Guid("360E5A02-BC9E-0000-2614-1972E304088A");
    }

    public static class SystemClass
    {
        public static readonly Guid Group = new Guid("D0B32736-5344-2FCC-74B3-F72DC64EF572");
    }
}

namespace Microsoft.EnterpriseManagement.Common
{
    public enum ObjectPropertyRetrievalBehavior { All }

    public enum SortingOrder { Ascending, Descending }

    public enum EnterpriseManagementObjectGenericPropertyName { DisplayName }

    public enum TraversalDepth { OneLevel, Recursive }

    public enum MaintenanceModeReason
    {
        PlannedOther, UnplannedOther, PlannedHardwareMaintenance, UnplannedHardwareMaintenance, PlannedHardwareInstallation,
        UnplannedHardwareInstallation, PlannedOperatingSystemReconfiguration, UnplannedOperatingSystemReconfiguration,
        PlannedApplicationMaintenance, UnplannedApplicationMaintenance, ApplicationInstallation, ApplicationUnresponsive,
        ApplicationUnstable, SecurityIssue, LossOfNetworkConnectivity
    }

    public class EnterpriseManagementObject
    {
        internal readonly List<Guid> ClassIds = new List<Guid>();

        internal EnterpriseManagementObject(Guid id, string displayName, string path, string principalName)
        {
            Id = id;
            DisplayName = displayName;
            Path = path;
            PrincipalName = principalName;
        }

        public Guid Id { get; private set; }
        public string DisplayName { get; private set; }
        public string Path { get; private set; }
        internal string PrincipalName { get; private set; }
    }

    public class EnterpriseManagementObjectGenericProperty
    {
        internal readonly EnterpriseManagementObjectGenericPropertyName Name;

        public EnterpriseManagementObjectGenericProperty(EnterpriseManagementObjectGenericPropertyName name)
        {
            Name = name;
        }
    }

    public class ObjectQueryOptions
    {
        private EnterpriseManagementObjectGenericProperty sortProperty;
        private SortingOrder sortingOrder;

        public ObjectQueryOptions(ObjectPropertyRetrievalBehavior behavior)
        {
        }

        public static ObjectQueryOptions Default
        {
            get { return new ObjectQueryOptions(ObjectPropertyRetrievalBehavior.All); }
        }

        public void AddSortProperty(EnterpriseManagementObjectGenericProperty property, SortingOrder order)
        {
            sortProperty = property;
            sortingOrder = order;
        }

        /// <summary>The objects in the order the sort property asks; as found when none is set.</summary>
        internal IEnumerable<T> Sort<T>(IEnumerable<T> objects) where T : EnterpriseManagementObject
        {
            if (sortProperty == null) return objects;
            Func<T, string> key = o => o.DisplayName;
            return sortingOrder == SortingOrder.Ascending
                ? objects.OrderBy(key, StringComparer.CurrentCultureIgnoreCase)
                : objects.OrderByDescending(key, StringComparer.CurrentCultureIgnoreCase);
        }
    }

    public interface IObjectReader<T> : IEnumerable<T>
    {
    }

    internal class ObjectReader<T> : List<T>, IObjectReader<T>
    {
        internal ObjectReader(IEnumerable<T> objects) : base(objects)
        {
        }
    }
}
