// Stand-in for the hosting control panel's contract assembly (HC.Common), which is not available
// here. It holds only the contract that the plug-in implements: the 17 members that both
// providers, Amazon.Amazon and Azure.Azure, offer with these signatures. The host passes JSON
// strings in and reads JSON strings (or the out values) back.
namespace HC.Common.Hooks.Interfaces
{
    public interface IVirtualization
    {
        string GetConfigurationMetaData(string jsonInput, out string errorCode);

        string AddVirtualMachine(string jsonInput, string jsonVirtualMachine);

        string DeleteVirtualMachine(string jsonInput, string vmDeleteObject);

        string EditVirtualMachine(string jsonInput, string vmEditObject);

        string ExpandHardDisk(string jsonInput, string vmExpandObject);

        string TakeSnapshot(string jsonInput, string vmSnapshotObject);

        string ApplySnapshot(string jsonInput, string vmSnapshotObject);

        string DeleteSnapshot(string jsonInput, string vmSnapshotObject);

        string CreateKeyPair(string jsonInput, string keyPairObject);

        string GetImageInfo(string jsonInput, string imageObject);

        string StartVirtualMachine(string jsonInput, string machineObject);

        string StopVirtualMachine(string jsonInput, string machineObject);

        string RebootVirtualMachine(string jsonInput, string machineObject);

        string GetWindwosAdministratorPassword(string jsonInput, string machineObject);

        string GetVMStatus(string jsonInput, string machineObject);

        bool IsIaaSBucketFileExist(string jsonInput, out string modificationTime, out string filesize);

        bool FetchIaaSBucketFile(string jsonInput, out string errorCode);
    }
}
