/*
 * Plain settable data holder with no validation, defaults or behaviour; HardDiskSize is the only
 * non-string value and starts at zero.
 */
namespace HookVirtualizationAmazon.Objects
{
    public class AddVirtualMachineHookDto
    {
        public string VmIaasReferenceId { set; get; }
        public string VmIaasInstanceTypeRefId { set; get; }
        public string KeyPairName { set; get; }
        public int  HardDiskSize { set; get; }
        public string OwnerName { set; get; }
        public string MachineName { set; get; }
    }
}
