/*
 * Plain data classes for a stepped configuration form. IaasConfigMetaData lists one step's
 * controls and whether it is the last, and each DynamicCtrlMeta describes a control by a type
 * string such as those in CtrlTypes. IaasConfigs returns a step's entered values as SystemName and
 * value pairs. AddVirtualMachineAzureHookDto carries a new machine's settings, all as strings.
 */
using System.Collections.Generic;

namespace HookVirtualizationAmazon.Objects
{
    public class IaasConfigMetaData
    {
        public IaasConfigMetaData()
        {
            // Controls starts as an empty list so controls can be added straight away; Data in
            // IaasConfigs gets no such initialization and stays null until set.
            Controls = new List<DynamicCtrlMeta>();
        }

        public bool IsLast { get; set; }
        public List<DynamicCtrlMeta> Controls { get; set; }
    }

    #region UI Metadata / Controls

    public class DynamicCtrlMeta
    {
        public string SystemName { get; set; }

        public string DisplayName { get; set; }

        public string Type { get; set; } // text, checkbox, label etc

        public string Value { get; set; }

        public string Default { get; set; }

        public bool Required { get; set; }

        public ActionMetaData StepName { get; set; }
    }

    public class ActionMetaData
    {
        public ActionMetaData()
        {
            Fields = new List<string>();
        }

        public string Event { get; set; }

        public string StepName { get; set; }

        public List<string> Fields { get; set; }
    }

    public class CtrlTypes
    {
        /// <summary>
        /// These are instance fields, not constants, so reading one needs a CtrlTypes object, e.g.
        /// new CtrlTypes().Select.
        /// </summary>
        public string Text = "text";
        public string Password = "password";
        public string Select = "select";
        public string Checkbox = "checkbox";
        public string Label = "label";
        public string Heading = "heading";
    }

    #endregion

    public class IaasConfigs
    {
        public string StepName { get; set; }

        public List<IaasKeyValuePair> Data { get; set; }
    }

    public class IaasKeyValuePair
    {
        public string SystemName { get; set; }

        public string Value { get; set; }
    }


    public class AddVirtualMachineAzureHookDto
    {
        public string VmIaasInstanceTypeRefId { get; set; }

        public string OwnerName { get; set; }

        public string MachineName { get; set; }

        public string AdminUserName { get; set; }

        public string AdminUserPassword { get; set; }

        public string HardDriveSize { get; set; }

        public string OstemplateJson { get; set; }
    }
}
