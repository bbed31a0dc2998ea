// Stand-in for SCOM's SDK (Microsoft.EnterpriseManagement.Monitoring): monitoring objects, their
// maintenance mode and the criteria that find them. See ManagementGroup.cs.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Monitoring
{
    public class MonitoringObject : EnterpriseManagementObject
    {
        /// <summary>Each object's maintenance window (start, end), kept for the life of the process.</summary>
        private static readonly Dictionary<Guid, DateTime[]> MaintenanceWindows = new Dictionary<Guid, DateTime[]>();

        internal MonitoringObject(Guid id, string displayName, string path, string principalName) : base(id, displayName, path, principalName)
        {
        }

        /// <summary>
        /// Only the window is kept, in process memory, and reason, comments and traversalDepth are
        /// ignored, whereas SCOM's SDK sends them all to the management group.
        /// </summary>
        public void ScheduleMaintenanceMode(DateTime startTime, DateTime endTime, MaintenanceModeReason reason, string comments, TraversalDepth traversalDepth)
        {
            lock (MaintenanceWindows)
            {
                MaintenanceWindows[Id] = new[] { startTime, endTime };
            }
        }

        public void StopMaintenanceMode(DateTime endTime, TraversalDepth traversalDepth)
        {
            lock (MaintenanceWindows)
            {
                DateTime[] window;
                if (MaintenanceWindows.TryGetValue(Id, out window) && window[1] > endTime) window[1] = endTime;
            }
        }
    }

    /// <summary>A criteria expression of the form "Property = 'value'" (Id or PrincipalName).</summary>
    public class MonitoringObjectGenericCriteria
    {
        private readonly string property;
        private readonly string value;

        public MonitoringObjectGenericCriteria(string criteria)
        {
            // Only one equality on Id or PrincipalName is understood here, while SCOM's criteria
            // language also takes other properties, other operators and And/Or.
            var match = Regex.Match(criteria, @"^\s*(Id|PrincipalName)\s*=\s*'((?:[^']|'')*)'\s*$");
            if (!match.Success) throw new ArgumentException("Criteria not understood: " + criteria);
            property = match.Groups[1].Value;
            value = match.Groups[2].Value.Replace("''", "'");
        }

        internal virtual bool Matches(EnterpriseManagementObject obj)
        {
            var actual = property == "Id" ? obj.Id.ToString() : obj.PrincipalName;
            return string.Equals(actual, value, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>A criteria expression limited to the objects of one class.</summary>
    public class MonitoringObjectCriteria : MonitoringObjectGenericCriteria
    {
        private readonly ManagementPackClass managementPackClass;

        public MonitoringObjectCriteria(string criteria, ManagementPackClass managementPackClass) : base(criteria)
        {
            this.managementPackClass = managementPackClass;
        }

        internal override bool Matches(EnterpriseManagementObject obj)
        {
            return obj.ClassIds.Contains(managementPackClass.Id) && base.Matches(obj);
        }
    }
}
