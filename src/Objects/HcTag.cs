/*
 * Holds a read-only tag name and value that HcAwsEC2.AssignTag turns into EC2 tags, and TagConst
 * supplies the tag names for a machine's name and owner.
 */
#region NameSpaces


#endregion

namespace HookVirtualizationAmazon.Objects
{
    public class HcTag
    {
        private string name;
        private string value;

        public HcTag(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        public string TagName
        {
            get { return name; }
        }

        public string TagValue
        {
            get { return value; }
        }
    }

    public static class TagConst
    {
        public static string MachineName = "Name";
        public static string MachineOwner = "Owner";
    }
}
