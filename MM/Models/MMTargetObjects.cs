/*
 * Turns lists of monitoring objects, rows read by SQL, or management pack classes into
 * SelectListItem lists for the views. Items keep the input order, show the display name, and carry
 * the object's ID string as the value. Items are preselected by matching lowercase display names
 * or, when no names are given, ID strings; names win whenever both arrays are passed. The two
 * MMTargetObjects-returning methods also collect the requested names that matched no object, so
 * callers can report them.
 */
using Microsoft.EnterpriseManagement.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace MM.Models
{
    /// <summary>
    /// Result model that pairs the built list with the requested names that could not be matched.
    /// </summary>
    public class MMTargetObjects
    {
        public List<SelectListItem> TargetObjectsList { get; set; }
        public string TypeOfObjects { get; set; }
        /// <summary>
        /// Filled only when matching by name; in ID mode or with no criteria it is an empty list,
        /// not null.
        /// </summary>
        public List<string> NotFoundOjbects { get; set; }

        /// <summary>
        /// Builds one item per EnterpriseManagementObject, with Text = DisplayName and Value =
        /// Id.ToString(). When splitobejctNames is non-null, splitobejctIDs is ignored entirely.
        /// </summary>
        public static MMTargetObjects GetTargetObjects(List<EnterpriseManagementObject> omComputers, string[] splitobejctNames, string[] splitobejctIDs)
        {
            MMTargetObjects mmre = new MMTargetObjects();
            List<SelectListItem> enrtyList = new List<SelectListItem>();
            List<string> selectedObjects = new List<string>();
            List<string> notfound = new List<string>();
            foreach (EnterpriseManagementObject compList in omComputers)
            {
                if (splitobejctNames != null)
                {
                    // Only the object's name is lowercased, so the names array must already hold
                    // lowercase entries; an entry "Web01" never matches an object named "Web01",
                    // but "web01" does.
                    if (splitobejctNames.Contains(compList.DisplayName.ToLower()))
                    {
                        enrtyList.Add(new SelectListItem
                        {
                            Text = compList.DisplayName,
                            Value = compList.Id.ToString(),
                            Selected = true
                        });
                        // The lowercase name is recorded so the not-found pass below can compare
                        // tokens against it.
                        selectedObjects.Add(compList.DisplayName.ToLower());
                    }
                    else
                    {
                        enrtyList.Add(new SelectListItem
                        {
                            Text = compList.DisplayName,
                            Value = compList.Id.ToString(),
                        });
                    }
                }
                else if (splitobejctIDs != null)
                {
                    // Compared as exact strings against Guid.ToString(), which gives lowercase
                    // hyphenated text, so uppercase or brace-wrapped IDs never match.
                    if (splitobejctIDs.Contains(compList.Id.ToString()))
                    {
                        enrtyList.Add(new SelectListItem
                        {
                            Text = compList.DisplayName,
                            Value = compList.Id.ToString(),
                            Selected = true
                        });
                        // Recorded as well in ID mode, although the not-found pass below only runs
                        // for names.
                        selectedObjects.Add(compList.DisplayName.ToLower());
                    }
                    else
                    {
                        enrtyList.Add(new SelectListItem
                        {
                            Text = compList.DisplayName,
                            Value = compList.Id.ToString(),
                        });
                    }
                }
                else
                {
                    enrtyList.Add(new SelectListItem
                    {
                        Text = compList.DisplayName,
                        Value = compList.Id.ToString(),
                    });
                }
            }
            // Every requested name that no object matched is reported. Example: names ["web01",
            // "db02"] with only an object "WEB01" present selects WEB01 and returns
            // NotFoundOjbects = ["db02"]. A name given twice that matches nothing is listed twice.
            if (splitobejctNames != null)
            {
                foreach (string tok in splitobejctNames)
                {
                    if (!selectedObjects.Contains(tok))
                        notfound.Add(tok);
                }
            }


            mmre.TargetObjectsList = enrtyList;
            mmre.NotFoundOjbects = notfound;
            return mmre;
        }
        /// <summary>
        /// Same selection and not-found logic as above, but over ScomObjects rows, using objname as
        /// Text and objguid as Value.
        /// </summary>
        public static MMTargetObjects GetTargetObjectsSQL(List<ScomObjects> omComputers, string[] splitobejctNames, string[] splitobejctIDs)
        {
            MMTargetObjects mmre = new MMTargetObjects();
            List<SelectListItem> enrtyList = new List<SelectListItem>();
            List<string> selectedObjects = new List<string>();
            List<string> notfound = new List<string>();
            foreach (ScomObjects compList in omComputers)
            {
                if (splitobejctNames != null)
                {
                    // As above, the array entries must be lowercase to match the lowercased
                    // objname.
                    if (splitobejctNames.Contains(compList.objname.ToLower()))
                    {
                        enrtyList.Add(new SelectListItem
                        {
                            Text = compList.objname,
                            Value = compList.objguid.ToString(),
                            Selected = true
                        });
                        selectedObjects.Add(compList.objname.ToLower());
                    }
                    else
                    {
                        enrtyList.Add(new SelectListItem
                        {
                            Text = compList.objname,
                            Value = compList.objguid.ToString(),
                        });
                    }
                }
                else if (splitobejctIDs != null)
                {
                    // objguid is already a string, so the match is an exact comparison with the
                    // stored ID text; its case depends on how that text was produced.
                    if (splitobejctIDs.Contains(compList.objguid.ToString()))
                    {
                        enrtyList.Add(new SelectListItem
                        {
                            Text = compList.objname,
                            Value = compList.objguid.ToString(),
                            Selected = true
                        });
                        selectedObjects.Add(compList.objname.ToLower());
                    }
                    else
                    {
                        enrtyList.Add(new SelectListItem
                        {
                            Text = compList.objname,
                            Value = compList.objguid.ToString(),
                        });
                    }
                }
                else
                {
                    enrtyList.Add(new SelectListItem
                    {
                        Text = compList.objname,
                        Value = compList.objguid.ToString(),
                    });
                }
            }
            if (splitobejctNames != null)
            {
                foreach (string tok in splitobejctNames)
                {
                    if (!selectedObjects.Contains(tok))
                        notfound.Add(tok);
                }
            }


            mmre.TargetObjectsList = enrtyList;
            mmre.NotFoundOjbects = notfound;
            return mmre;
        }
        /// <summary>
        /// Class variant: preselects by lowercase display name only and returns the bare list, with
        /// no not-found tracking and no ID matching.
        /// </summary>
        public static List<SelectListItem> GetTargetObjects(List<Microsoft.EnterpriseManagement.Configuration.ManagementPackClass> omComputers, string[] splitobejctNames)
        {
            List<SelectListItem> enrtyList = new List<SelectListItem>();
            foreach (var compList in omComputers)
            {
                if (splitobejctNames != null)
                {
                    if (splitobejctNames.Contains(compList.DisplayName.ToLower()))
                    {
                        enrtyList.Add(new SelectListItem
                        {
                            Text = compList.DisplayName,
                            Value = compList.Id.ToString(),
                            Selected = true
                        });
                    }
                    else
                    {
                        enrtyList.Add(new SelectListItem
                        {
                            Text = compList.DisplayName,
                            Value = compList.Id.ToString(),
                        });
                    }
                }
                else
                {
                    enrtyList.Add(new SelectListItem
                    {
                        Text = compList.DisplayName,
                        Value = compList.Id.ToString(),
                    });
                }
            }

            return enrtyList;
        }
        /// <summary>
        /// Lists every row in input order with Text = objname and Value = objguid; no item is
        /// marked selected.
        /// </summary>
        public static List<SelectListItem> GetTargetObjects(List<ScomObjects> omComputers, string[] splitobejctNames)
        {
            List<SelectListItem> enrtyList = new List<SelectListItem>();
            foreach (var compList in omComputers)
            {
                enrtyList.Add(new SelectListItem
                {
                    Text = compList.objname,
                    Value = compList.objguid,
                });
            }

            return enrtyList;
        }
    }
}
