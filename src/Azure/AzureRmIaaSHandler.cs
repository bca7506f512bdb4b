/*
 * Drives Azure Resource Manager virtual machines by building PowerShell scripts as text and
 * running them through Utils.runPowerShellCommand on one runspace. The constructor opens that
 * runspace with the AzureRM and Azure storage modules loaded, and dispose closes it. Callers sign
 * in with loginToAzure first, because later cmdlets run in the same runspace and use that session.
 * Most VM operations find resources by names derived from the VM name: resource group vmName +
 * "_RG", NIC vmName + "-public-nic", public IP vmName + "-public-nic-ip1", and storage account
 * "hc" + lowercased name + "sahc". Most methods pass user values through escapeQuoted before
 * splicing them into scripts, and turn a reported failure into an exception carrying the error
 * text. The two snapshot methods build their scripts, write them to the console with the storage
 * key masked, and return true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Threading;

namespace HookVirtualizationAmazon.Azure
{
    /// <summary>
    /// This classs implements the commands to control VM running in in Azure Resource Manager
    /// </summary>
    class AzureRmIaaSHandler
    {
        /// <summary>
        /// The one runspace every method sends its script to. It is opened in the constructor and
        /// closed by dispose, and because all calls share it, the sign-in made by loginToAzure
        /// applies to later calls on the same instance.
        /// </summary>
        Runspace _runspace;
        Boolean isConnected;

        public AzureRmIaaSHandler()
        {
            // Starts from the default session state and sets a single-threaded apartment, then
            // imports the six modules so their cmdlets are available to every script later run on
            // this runspace.
            InitialSessionState iss = InitialSessionState.CreateDefault();
            iss.ApartmentState = ApartmentState.STA;
            iss.ImportPSModule(new string[] { "AzureRM.Compute","AzureRM.Profile","AzureRM.Network",
                "AzureRM.Resources","Azure.Storage","AzureRM.Storage"});
            // The runspace must be open before any script runs, including the Get-Command calls
            // just below.
            _runspace = RunspaceFactory.CreateRunspace(iss);
            _runspace.Open();
            // Load completion commands
            getAzureModuleCommands("AzureRM.Compute");
            // As with the call above, the returned list is not kept. Each call runs one
            // Get-Command for a module, and a failure reported for any module is thrown out of the
            // constructor.
            getAzureModuleCommands("AzureRM.Profile");
            getAzureModuleCommands("AzureRM.Network");
            getAzureModuleCommands("AzureRM.Resources");
            getAzureModuleCommands("Azure.Storage");
            getAzureModuleCommands("AzureRM.Storage");
        }

        /// <summary>
        /// Escapes a value so that it can be placed inside a single-quoted PowerShell string.
        /// </summary>
        private static String escapeQuoted(String value)
        {
            // A null value is handed back unchanged, and C# string concatenation then splices it
            // in as an empty string. For example, a null location produces -Location '' in the
            // generated command.
            if (value == null)
            {
                return value;
            }
            // EscapeSingleQuotedStringContent doubles each single quote, so O'Brien becomes
            // O''Brien. The value then stays one literal inside the surrounding quotes instead of
            // ending the string early.
            return CodeGeneration.EscapeSingleQuotedStringContent(value);
        }

        #region Basic funtionalities

        /// <summary>
        /// Get commands in the Azure module.
        /// </summary>
        public List<String> getAzureModuleCommands(String moduleName)
        {
            // Lists the command names a module exports. The constructor calls it once for each
            // imported module.
            try{
                Boolean isSuccess;
                String error;
                List<String> commands = new List<string>();
                // Sort-Object orders the commands before Select keeps only their Name property, so
                // the list comes back alphabetical. When the output is empty, the list is empty.
                String psCommand = "Get-Command -Module '" + escapeQuoted(moduleName) + "' | Sort-Object Name | Select Name";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                // When runPowerShellCommand reports no success, the error text is thrown, so a
                // true return from the Boolean methods below means the script succeeded.
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject outputItem in commandOutput)
                {
                    // Each output object carries the one Name member left by the Select
                    // projection; a null value stays null in the list after the cast.
                    commands.Add((String)outputItem.Members["Name"].Value);
                }
                return commands;
            }catch(Exception ex){
                throw ex;
            }
        }

        /// <summary>
        /// Builds a four-line script that turns the plain-text password into a SecureString with
        /// -AsPlainText -Force. It then wraps name and password in a PSCredential and signs in with
        /// Login-AzureRmAccount.
        /// </summary>
        public Boolean loginToAzure(String loginName, String loginPassword){
            try{
                String psCommand = "$userName = '"+escapeQuoted(loginName)+"'\n";
                psCommand += "$securePassword = ConvertTo-SecureString -String '"+escapeQuoted(loginPassword)+"' -AsPlainText -Force\n";
                psCommand += "$cred = New-Object System.Management.Automation.PSCredential($userName, $securePassword)\n";
                psCommand += "Login-AzureRmAccount -Credential $cred\n";
                Boolean isSuccess;
                String error;
                Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                return isSuccess;
            }catch(Exception ex){
                throw ex;
            }
        }

        /// <summary>
        /// Performs the same sign-in as the two-argument overload, then adds
        /// Select-AzureRmSubscription so later calls on this runspace work against the given
        /// subscription id. Both steps run as one script in a single call.
        /// </summary>
        public Boolean loginToAzure(String loginName, String loginPassword, String subscriptionId)
        {
            try
            {
                String psCommand = "$userName = '" + escapeQuoted(loginName) + "'\n";
                psCommand += "$securePassword = ConvertTo-SecureString -String '" + escapeQuoted(loginPassword) + "' -AsPlainText -Force\n";
                psCommand += "$cred = New-Object System.Management.Automation.PSCredential($userName, $securePassword)\n";
                psCommand += "Login-AzureRmAccount -Credential $cred\n";
                psCommand += "Select-AzureRmSubscription -SubscriptionId '" + escapeQuoted(subscriptionId)+"'";
                Boolean isSuccess;
                String error;
                Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                return isSuccess;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public List<String> getAzureSubscriptionIds()
        {
            Boolean isSuccess;
            string error;
            List<String> subs = new List<String>();
            try
            {
                // Select keeps only SubscriptionId, so each output object holds one property,
                // which is read by name below.
                string psCommand = "Get-AzureRmSubscription | Select SubscriptionId";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject outputItem in commandOutput)
                {
                    // Prefixing an empty string turns the value into text and maps a null id to an
                    // empty string rather than null.
                    subs.Add(("" + outputItem.Members["SubscriptionId"].Value));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return subs;
        }

        public List<string> getAzureResourceGroupNames()
        {
            Boolean isSuccess;
            string error;
            List<string> resourceGroupName = new List<string>();
            try
            {
                // Returns the names in the order the cmdlet lists them, with no sorting. This is
                // the same listing isResourceGroupAvailable scans.
                string psCommand = "Get-AzureRmResourceGroup | select ResourceGroupName";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject outputItem in commandOutput)
                {
                    // The empty-string prefix turns a null name into "", as in
                    // getAzureSubscriptionIds.
                    resourceGroupName.Add(("" + outputItem.Members["ResourceGroupName"].Value));
                }
                return resourceGroupName;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        ///<summary>
        /// Resource group name= vmName + "_RG"
        /// To get a VM ip address, we must use publicIP of the VM - 
        /// $ipName="vmName-public-nic-ip1" - use this name to remove ip address
        ///</summary>

        #endregion

        #region VM-related Operations

        public Boolean startAzureVM(String vmName)
        {
            try
            {
                Boolean isSuccess;
                string error;
                // Every VM method finds the machine through the rule group = vmName + "_RG". For a
                // VM called Web01, the command targets VM Web01 in resource group Web01_RG, so
                // these methods only reach VMs placed by that rule.
                string groupName = vmName + "_RG";
                string psCommand = "Start-AzureRmVM -ResourceGroupName '"+escapeQuoted(groupName)+"' -Name '"+escapeQuoted(vmName)+"'";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                return isSuccess;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Boolean stopAzureVM(String vmName){
            try
            {
                Boolean isSuccess;
                string error;
                string groupName = vmName + "_RG";
                // -Force lets the stop run without asking for confirmation, which a script run on
                // this runspace has no way to give.
                string psCommand = "Stop-AzureRmVM -ResourceGroupName '" + escapeQuoted(groupName) + "' -Name '"+escapeQuoted(vmName)+"' -Force";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }

                return isSuccess;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string getVMOsDiskSize(String vmName)
        {
            String result = "";
            Boolean isSuccess;
            String error;
            try
            {
                string groupName = vmName + "_RG";
                // The script keeps the VM in $vm, then outputs only the DiskSizeGB property of its
                // OS disk, so the output is that single value.
                string psCommand = "$vm = Get-AzureRmVM -ResourceGroupName '" + escapeQuoted(groupName) + "' -Name '" + escapeQuoted(vmName) + "'\n";
                psCommand+="$vm.StorageProfile.OSDisk.DiskSizeGB";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                // The last non-null output object wins and is turned into text. When nothing is
                // output, the result stays the empty string.
                foreach (PSObject psObject in commandOutput)
                {
                    if(psObject!=null){
                        result = psObject+"";
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        public Boolean expandOSHardDisk(String vmName, String sizeInGB)
        {
            try
            {
                // The resize is refused unless the status text from getVMStatus contains
                // DEALLOCATED in any letter case. "VM deallocated" passes, while "VM stopped"
                // upper-cases to VM STOPPED and is rejected. The check costs one extra script run
                // before the update.
                string status = getVMStatus(vmName);
                if (!(status.ToUpper().Contains("DEALLOCATED"))) {
                    throw new Exception("Virtual machine should be stopped before performing this operation");
                }

                Boolean isSuccess;
                String error;
                string groupName = vmName + "_RG";
                string psCommand = "$vm = Get-AzureRmVM -ResourceGroupName '" + escapeQuoted(groupName) + "' -Name '" + escapeQuoted(vmName)+"'\n";
                // sizeInGB is written as a quoted string, and PowerShell converts it to the
                // property's type on assignment. The change reaches Azure only when
                // Update-AzureRmVM sends the modified $vm back on the next line.
                psCommand+="$vm.StorageProfile.OSDisk.DiskSizeGB = '"+escapeQuoted(sizeInGB)+"'\n";
                psCommand += "Update-AzureRmVM -ResourceGroupName '" + escapeQuoted(groupName) + "' -VM $vm";

                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                return isSuccess;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Boolean restartAzureVM(String vmName){
            try
            {
                Boolean isSuccess;
                string error;
                string groupName = vmName + "_RG";
                // Uses the same group naming rule as startAzureVM and stopAzureVM; the method
                // returns only after the script run has finished.
                string psCommand = "Restart-AzureRmVM -ResourceGroupName '" + escapeQuoted(groupName) + "' -Name '" + escapeQuoted(vmName) + "'";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }

                return isSuccess;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public String getVMStatus(String vmName)
        {
            Boolean isSuccess;
            String error;
            string result = "";
            try
            {
                string groupName = vmName + "_RG";
                // -Status fetches the instance view rather than the model. The next line outputs
                // the DisplayStatus of the entry at index 1 of its Statuses list, and
                // expandOSHardDisk searches that text for DEALLOCATED.
                string psCommand = "$status=Get-AzureRmVM -ResourceGroupName '" + escapeQuoted(groupName) + "' -Name '" + escapeQuoted(vmName) + "' -Status\n";
                // If Statuses has fewer than two entries, PowerShell yields $null instead of
                // failing, nothing is output, and the method returns the empty string.
                psCommand += "$status.Statuses[1].DisplayStatus";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                // When several objects are output, only the last one is kept, converted to text.
                foreach (PSObject prop in commandOutput)
                {
                    result = prop + "";
                }
                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
       

        public List<String> getVMSizes(String location)
        {
            try
            {
                Boolean isSuccess;
                String error;
                List<String> vmSizes = new List<string>();
                // Select Name keeps just the size names, in the order Get-AzureRmVMSize returns
                // them for that location.
                String psCommand = "Get-AzureRmVMSize -Location '" + escapeQuoted(location) + "' | Select Name";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject outputItem in commandOutput)
                {
                    vmSizes.Add((String)outputItem.Members["Name"].Value);
                }
                return vmSizes;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Boolean getVMSizeInformation(String vmSizeName, String location, out String memoryInMB, out String numberOfCores,
            out String maxDataDiskCount, out String oSDiskSizeInMB, out String resourceDiskSizeInMB)
        {
            Boolean isSuccess;
            String error;
            String vmSize="";
            // The out parameters are cleared first, so they read as empty strings whenever no size
            // matches or the method returns false.
            memoryInMB = "";
            numberOfCores = "";
            maxDataDiskCount = "";
            oSDiskSizeInMB = "";
            resourceDiskSizeInMB = "";
            try
            {
                // Fetches every size for the location without Select, because the full objects are
                // needed to read the five detail fields below.
                String psCommand = "Get-AzureRmVMSize -Location '" + escapeQuoted(location) + "'";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject outputItem in commandOutput)
                {
                    vmSize = (String)outputItem.Members["Name"].Value;
                    // Both names are upper-cased before comparing, so standard_a1 matches
                    // Standard_A1. The first match fills all five outputs as text and returns
                    // true; if the loop finishes without a match, the method returns false. A null
                    // vmSizeName fails here, and the exception is rethrown.
                    if (vmSize.ToUpper().Equals(vmSizeName.ToUpper())) {
                        memoryInMB = outputItem.Members["MemoryInMB"].Value + "";
                        numberOfCores = outputItem.Members["NumberOfCores"].Value + "";
                        maxDataDiskCount = outputItem.Members["MaxDataDiskCount"].Value + "";
                        oSDiskSizeInMB = outputItem.Members["OSDiskSizeInMB"].Value + "";
                        resourceDiskSizeInMB = outputItem.Members["ResourceDiskSizeInMB"].Value + "";
                        return true;
                    }
                }
                return false;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public List<String> getPublisherNames(String location)
        {
            Boolean isSuccess;
            String error;
            List<String> pubNames = new List<string>();
            try
            {
                // The publisher, offer, SKU and version lookups narrow the same image catalogue
                // step by step. Each takes the values chosen from the one before, and together
                // they supply the four image inputs that createVM needs.
                String psCommand = "Get-AzureRmVMImagePublisher -Location '" + escapeQuoted(location) + "' | Select PublisherName";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject outputItem in commandOutput)
                {
                    pubNames.Add((String)outputItem.Members["PublisherName"].Value);
                }
                return pubNames;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public List<String> getPublisherOfferings(String location, String publisherName)
        {
            Boolean isSuccess;
            String error;
            List<String> offerings = new List<string>();
            try
            {
                // Location and publisher are both filters. The list holds only the Offer property
                // of each result.
                String psCommand = "Get-AzureRmVMImageOffer -Location '" + escapeQuoted(location) + "' -Publisher '" + escapeQuoted(publisherName) + "' | Select Offer";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject outputItem in commandOutput)
                {
                    offerings.Add((String)outputItem.Members["Offer"].Value);
                }
                return offerings;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public List<String> getPublisherSkus(String location, String publisherName, String offerName)
        {
            Boolean isSuccess;
            String error;
            List<String> skus = new List<string>();
            try
            {
                // Adds the offer as a third filter and keeps the Skus property of each result.
                String psCommand = "Get-AzureRmVMImageSku -Location '" + escapeQuoted(location) + "' -Publisher '" + escapeQuoted(publisherName) +
                    "' -Offer '" + escapeQuoted(offerName) + "' | Select Skus";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject outputItem in commandOutput)
                {
                    skus.Add((String)outputItem.Members["Skus"].Value);
                }
                return skus;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public List<String> getPublisherSkusVersions(String location, String publisherName, String offerName, String sku)
        {
            Boolean isSuccess;
            String error;
            List<String> versions = new List<string>();
            try
            {
                // With all four filters, Get-AzureRmVMImage lists the versions of one image, and
                // each Version value is collected as a string.
                String psCommand = "Get-AzureRmVMImage -Location '" + escapeQuoted(location) + "' -Publisher '" + escapeQuoted(publisherName) +
                    "' -Offer '" + escapeQuoted(offerName) + "' -Sku '" + escapeQuoted(sku) + "' | Select Version";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject outputItem in commandOutput)
                {
                    versions.Add((String)outputItem.Members["Version"].Value);
                }
                return versions;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public List<String> getAzureLocations()
        {
            Boolean isSuccess;
            String error;
            List<String> locations = new List<string>();
            try
            {
                // sort is the PowerShell alias of Sort-Object, so the names come back alphabetical
                // after Select keeps only Name.
                String psCommand = "Get-AzureLocation | sort Name | Select Name";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject outputItem in commandOutput)
                {
                    locations.Add((String)outputItem.Members["Name"].Value);
                }
                return locations;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public List<String> getAzureVnets(String groupName)
        {
            Boolean isSuccess;
            String error;
            List<String> vnNames = new List<string>();
            try
            {
                // Lists only the virtual networks in the given resource group, sorted by name.
                String psCommand = "Get-AzureRmVirtualNetwork -ResourceGroupName '" + escapeQuoted(groupName) + "' | Sort-Object Name | Select Name";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject outputItem in commandOutput)
                {
                    vnNames.Add((String)outputItem.Members["Name"].Value);
                }
                return vnNames;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public List<String> getAzureVnetSubnet(String vnetName, String groupName)
        {
            Boolean isSuccess;
            String error;
            List<String> subnetNames = new List<string>();
            try
            {
                // Instead of using Select, the script loops over the Subnets of the fetched
                // network and outputs each Name as a bare string. Each output object is therefore
                // converted with an empty-string prefix rather than read through Members.
                String psCommand = "$vnets=Get-AzureRmVirtualNetwork -Name '" + escapeQuoted(vnetName)+"' -ResourceGroupName '"+escapeQuoted(groupName)+"'\n";
                psCommand += "Foreach($subnet in $vnets.Subnets){\n";
                psCommand += "$subnet.Name}";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject outputItem in commandOutput)
                {
                    String subnetName = outputItem + "";
                    subnetNames.Add(subnetName);
                }
                return subnetNames;
            }catch(Exception ex){
                throw ex;
            }
        }

        public string getVMIPAddress(string vmName, string location)
        {
            Boolean isSuccess;
            String error;
            String ipAddress = "";
            try
            {
                string groupName = vmName + "_RG";
                // The public IP name follows the rule createVM uses, so Web01 looks up
                // Web01-public-nic-ip1 in Web01_RG. PowerShell variable names ignore case, so
                // $ipname on the next line reads $ipName.
                string psCommand = "$ipName='" + escapeQuoted(vmName) + "-public-nic-ip1'\n";
                psCommand = psCommand + "Get-AzureRmPublicIpAddress -Name $ipname -ResourceGroup '" + escapeQuoted(groupName) + "'";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject psObject in commandOutput)
                {
                    // Only the IpAddress of the last returned object is kept. The result stays the
                    // empty string if nothing is returned.
                    ipAddress = ((String)psObject.Members["IpAddress"].Value);
                }
                return ipAddress;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Boolean removeIPAddress(string vmName, String groupName)
        {
            try{
                Boolean isSuccess;
                String error;
                // Uses the same IP name rule as getVMIPAddress, but takes the resource group as a
                // parameter instead of deriving it from the VM name. -Force removes the IP without
                // a prompt.
                String psCommand = "$ipName='" + escapeQuoted(vmName) + "-public-nic-ip1'\n";
                psCommand = psCommand + "Remove-AzureRmPublicIpAddress -Name $ipname -ResourceGroup '" + escapeQuoted(groupName) + "' -Force";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                return true;
            }catch(Exception ex){
                throw ex;
            }
        }

        /// <summary>
        /// Removes the resource group of the vm together with everything in it
        /// </summary>
        public bool removeVM(string vmName)
        {
            try
            {
                Boolean isSuccess;
                String error;
                // Deleting Web01_RG removes everything createVM placed there: the storage account
                // holding the OS disk VHD, the NIC, the public IP and the VM. Any other resource
                // in that group is deleted too. The virtual network, which createVM reads from
                // another group, is not touched.
                string groupName = vmName + "_RG";
                String psCommand = "Remove-AzureRmResourceGroup -Name '" + escapeQuoted(groupName) + "' -Force";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        #endregion

        #region Tagging
        public bool addTag(string vmName, String tagName, String tagValue)
        {
            Boolean isSuccess;
            String error;
            try
            {
                string groupName = vmName + "_RG";
                // Reads the group's existing Tags and merges the new pair into them, because
                // Set-AzureRmResourceGroup -Tag replaces the whole tag set. When the group has no
                // tags yet, $null plus the hashtable yields just the new pair.
                string psCommand = "$tags = (Get-AzureRmResourceGroup -Name '" + escapeQuoted(groupName) + "').Tags\n";
                // PowerShell hashtable addition rejects a key that is already present, so adding a
                // tag name the group already has makes this line error.
                psCommand += "$tags += @{'" + escapeQuoted(tagName) + "'='" + escapeQuoted(tagValue) + "'}\n";
                psCommand += "Set-AzureRmResourceGroup -Name '" + escapeQuoted(groupName) + "' -Tag $tags";
                Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// This functions adds tags to the vm, its public ip address and its storage account.
        /// The tags will contain the vm name and vm owner.
        /// </summary>
        public bool addTags(string vmName, String storageAccountName, String owner)
        {
            // Tags the VM, then its public IP, then its storage account, each in a separate
            // script. The first failure is rethrown, and tags already written to the earlier
            // resources stay in place.
            try{
                addTagToVM(vmName, owner);
                addTagToPublicIP(vmName, owner);
                addTagToStorage(vmName, storageAccountName, owner);
                return true;
            }catch(Exception ex){
                throw ex;
            }
        }

        public bool addTagToVM(string vmName, String owner)
        {
            Boolean isSuccess;
            String error;
            try
            {
                string groupName = vmName + "_RG";
                // The VM object exposes its tags as Tag. Name and Owner are merged into them, so
                // an existing key with either name clashes in the hashtable addition.
                string psCommand = "$tags = (Get-AzureRmVM -ResourceGroupName '" + escapeQuoted(groupName) + "' -Name '" + escapeQuoted(vmName) + "').Tag\n";
                psCommand += "$tags += @{Name='" + escapeQuoted(vmName) + "';Owner='" + escapeQuoted(owner) + "'}\n";
                psCommand += "Set-AzureRmResource -ResourceGroupName '" + escapeQuoted(groupName);
                // Set-AzureRmResource addresses the VM generically by group, name and resource
                // type, and -Force skips its confirmation.
                psCommand += "' -Name '" + escapeQuoted(vmName) + "' -ResourceType \"Microsoft.Compute/VirtualMachines\" -Tag $tags -Force\n";
                Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool addTagToPublicIP(string vmName, String owner)
        {
            Boolean isSuccess;
            String error;
            try
            {
                string groupName = vmName + "_RG";
                // The IP is found by the createVM naming rule, so Web01 maps to
                // Web01-public-nic-ip1 in Web01_RG.
                string publicIP = vmName + "-public-nic-ip1";
                string psCommand = "$tags = (Get-AzureRmPublicIpAddress -ResourceGroupName '" + escapeQuoted(groupName) + "' -Name '" + escapeQuoted(publicIP) + "').Tag\n";
                psCommand += "$tags += @{Name='" + escapeQuoted(vmName) + "';Owner='" + escapeQuoted(owner) + "'}\n";
                psCommand += "Set-AzureRmResource -ResourceGroupName '" + escapeQuoted(groupName);
                psCommand += "' -Name '" + escapeQuoted(publicIP) + "' -ResourceType \"Microsoft.Network/publicIPAddresses\" -Tag $tags -Force\n";
                Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public bool addTagToStorage(string vmName, String storageAccountName, String owner)
        {
            Boolean isSuccess;
            String error;
            try
            {
                string groupName = vmName + "_RG";
                // Unlike the VM and IP names, the storage account name is a parameter rather than
                // derived from vmName. The account must still sit in the vmName + "_RG" group.
                string psCommand = "$tags = (Get-AzureRmStorageAccount -ResourceGroupName '" + escapeQuoted(groupName) + "' -Name '" + escapeQuoted(storageAccountName) + "').Tags\n";
                psCommand += "$tags += @{Name='" + escapeQuoted(vmName) + "';Owner='" + escapeQuoted(owner) + "'}\n";
                psCommand += "Set-AzureRmResource -ResourceGroupName '" + escapeQuoted(groupName);
                psCommand += "' -Name '" + escapeQuoted(storageAccountName) + "' -ResourceType \"Microsoft.Storage/storageAccounts\" -Tag $tags -Force\n";
                Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region VM Creation

        public Boolean createStorageAccount(string vmName, String location){
            try{
                Boolean isSuccess;
                String error;
                string groupName = vmName + "_RG";
                // Storage account names allow only 3 to 24 lowercase letters and digits, so the VM
                // name is lower-cased. Web01 gives hcweb01sahc. The six fixed characters leave
                // room for at most 18 from the VM name, and characters such as underscores or
                // hyphens make the name invalid.
                string storageAccName= "hc" + vmName.ToLower() + "sahc";
                // The account type is fixed at Standard_LRS, and the account is placed in the VM's
                // own group at the given location.
                string psCommand = "New-AzureRmStorageAccount -ResourceGroupName '" + escapeQuoted(groupName) + "' -Name '"+escapeQuoted(storageAccName)+"' " +
                    "-Type \"Standard_LRS\" -Location '" + escapeQuoted(location) + "' ";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                return isSuccess;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Boolean isResourceGroupAvailable(String vmName)
        {
            Boolean isSuccess;
            String error;
            // Returns true when no existing group matches vmName + "_RG", meaning the name is
            // still free. It lists every group rather than querying the one name.
            string groupName = vmName + "_RG";
            try
            {
                string psCommand = "Get-AzureRmResourceGroup | select ResourceGroupName";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject outputItem in commandOutput)
                {
                    // Both sides are upper-cased, so an existing group called web01_rg makes Web01
                    // unavailable.
                    if (("" + outputItem.Members["ResourceGroupName"].Value).ToUpper().
                        Equals(groupName.ToUpper()))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Boolean createResourceGroup(string vmName, String location){
            try{
                Boolean isSuccess;
                String error;
                string groupName = vmName + "_RG";
                // Creates the group under the same vmName + "_RG" rule the VM methods use to find
                // it later.
                string psCommand = "New-AzureRmResourceGroup -Name '" + escapeQuoted(groupName) + "' -Location '" + escapeQuoted(location) + "' ";
                Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                return true;
            }catch(Exception ex){
                throw ex;
            }
        }

        public Boolean isStorageAccountAvailable(String vmName){
            Boolean isSuccess;
            String error;
            Boolean isAvailable=false;
            try{
                // Uses the same hc...sahc rule as createStorageAccount and asks whether that name
                // is free, since storage account names are unique across Azure.
                string storageAccName = "hc" + vmName.ToLower() + "sahc";
                string psCommand = "Get-AzureRmStorageAccountNameAvailability -Name '" + escapeQuoted(storageAccName) + "'";
                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                foreach (PSObject psObject in commandOutput)
                {
                    // The last NameAvailable value wins. With no output, the method returns false,
                    // the same answer as for a taken name.
                    isAvailable = (Boolean)(psObject.Members["NameAvailable"].Value);
                }
                return isAvailable;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        public Boolean createVM(string vmName, string networkGroupName, string location, string storageAccount,
            string vnetName, string subnetName, String vmSize, String publisher, String offer, String skus,
            String version, String osType, String adminAccount, String adminAccountPassword)
        {
            Boolean groupExisted = true;
            try
            {
                // Records before the script runs whether the group already existed, so the cleanup
                // below only deletes a group this call created. If this check itself throws,
                // groupExisted keeps its initial true and no cleanup is attempted.
                groupExisted = !isResourceGroupAvailable(vmName);
                Boolean isSuccess;
                String error;

                String psCommand = "$rgName='" + escapeQuoted(vmName) + "_RG'\n";
                psCommand = psCommand + "$vnetRgName='" + escapeQuoted(networkGroupName) + "'\n";
                psCommand = psCommand + "$locName='" + escapeQuoted(location) + "'\n";
                psCommand = psCommand + "$saName='" + escapeQuoted(storageAccount) + "'\n";
                psCommand = psCommand + "$vnetName='" + escapeQuoted(vnetName) + "'\n";
                // All steps run as one script in a single call: the group, then the storage
                // account, then the virtual network lookup in networkGroupName's group, then the
                // public IP and NIC, and finally the VM. The storage account is named by the
                // storageAccount parameter, not the hc...sahc rule. A failure at any step reaches
                // the catch block, and earlier resources may already exist.
                psCommand += "New-AzureRmResourceGroup -Name $rgName -Location $locName\n";
                psCommand += "New-AzureRmStorageAccount -ResourceGroupName $rgName -Name $saName -Type \"Standard_LRS\" -Location $locName\n";
                psCommand += "$vnet=Get-AzureRmVirtualNetwork -Name $vnetName -ResourceGroupName $vnetRgName\n";
                psCommand = psCommand + "$nicName='" + escapeQuoted(vmName) + "-public-nic'\n";
                // Users must be able to access vm remotely
                psCommand = psCommand + "$publicIpName='" + escapeQuoted(vmName) + "-public-nic-ip1'\n";
                psCommand = psCommand + "$subnet = Get-AzureRmVirtualNetworkSubnetConfig -VirtualNetwork $vnet -Name '" + escapeQuoted(subnetName) + "'\n";
                psCommand += "$pip=New-AzureRmPublicIpAddress -Name $publicIpName -ResourceGroupName $rgName -Location $locName -AllocationMethod Dynamic\n";
                // The NIC links the subnet id and the Dynamic public IP's id. Its name, vmName +
                // "-public-nic", is the one restoreSnapshot later removes and recreates.
                psCommand += "$nic=New-AzureRmNetworkInterface -Name $nicName -ResourceGroupName $rgName -Location $locName -SubnetId $subnet.Id -PublicIpAddressId $pip.Id\n";
                psCommand = psCommand + "$vmName='" + escapeQuoted(vmName) + "'\n";
                psCommand = psCommand + "$vmSize='" + escapeQuoted(vmSize) + "'\n";
                psCommand += "$vm=New-AzureRmVMConfig -VMName $vmName -VMSize $vmSize\n";
                string osTypestr = "-Windows";
                // Any osType other than WINDOWS, in any letter case, selects -Linux. A null osType
                // throws here before any script runs, and the catch then removes the group only if
                // it had not existed.
                if (!osType.ToUpper().Equals("WINDOWS"))
                {
                    osTypestr = "-Linux";
                }
                psCommand = psCommand + "$pubName='" + escapeQuoted(publisher) + "'\n";
                psCommand = psCommand + "$offerName='" + escapeQuoted(offer) + "'\n";
                psCommand = psCommand + "$skuName='" + escapeQuoted(skus) + "'\n";
                psCommand = psCommand + "$adminName='" + escapeQuoted(adminAccount) + "'\n";
                // The admin password becomes a SecureString inside the script, the same way
                // loginToAzure handles the sign-in password.
                psCommand = psCommand + "$securePassword=ConvertTo-SecureString '" + escapeQuoted(adminAccountPassword) + "' -AsPlainText -Force\n";
                psCommand += "$cred = New-Object System.Management.Automation.PSCredential ($adminName, $securePassword)\n";
                // -ProvisionVMAgent and -EnableAutoUpdate apply only to Windows, so the two
                // branches build different Set-AzureRmVMOperatingSystem lines.
                if (osType.ToUpper().Equals("WINDOWS"))
                {
                    psCommand = psCommand + "$vm=Set-AzureRmVMOperatingSystem -VM $vm " + osTypestr +
                        " -ComputerName $vmName -Credential $cred -ProvisionVMAgent -EnableAutoUpdate\n"; // Authentication/ -DisablePasswordAuthentication parameter works only for Linux
                }
                else
                {
                    psCommand = psCommand + "$vm=Set-AzureRmVMOperatingSystem -VM $vm " + osTypestr + " -ComputerName $vmName -Credential $cred\n";
                }
                psCommand = psCommand + "$vm=Set-AzureRmVMSourceImage -VM $vm -PublisherName $pubName -Offer $offerName -Skus $skuName -Version '" + escapeQuoted(version) + "'\n";
                psCommand += "$vm=Add-AzureRmVMNetworkInterface -VM $vm -Id $nic.Id\n";
                psCommand = psCommand + "$diskName='" + escapeQuoted(vmName) + "'\n";
                psCommand += "$storageAcc=Get-AzureRmStorageAccount -ResourceGroupName $rgName -Name $saName\n";
                // The OS disk URI is the account's blob endpoint followed by vhds/<vmName>.vhd, so
                // Web01 gets blob Web01.vhd in the vhds container. takeSnapshot and
                // restoreSnapshot work with that same container and blob name.
                psCommand += "$osDiskUri=$storageAcc.PrimaryEndpoints.Blob.ToString() + \"vhds/\" + $diskName  + \".vhd\"\n";
                // -CreateOption fromImage builds the disk from the source image set above, instead
                // of attaching an existing VHD as restoreSnapshot does.
                psCommand += "$vm=Set-AzureRmVMOSDisk -VM $vm -Name $diskName -VhdUri $osDiskUri -CreateOption fromImage\n";
                psCommand += "New-AzureRmVM -ResourceGroupName $rgName -Location $locName -VM $vm";

                Collection<PSObject> commandOutput = Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);

                if (!isSuccess)
                {
                    throw new Exception(error);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Remove created VM, an error occured while performing operation
                try
                {
                    // Removes the VM's whole resource group so that a partial creation leaves
                    // nothing behind, unless the group existed before this call. Errors from this
                    // cleanup are swallowed so that the original exception is the one thrown.
                    if (!groupExisted) removeVM(vmName);
                }
                catch (Exception)
                {
                }
                throw ex;
            }
        }

        #endregion

        #region SnapShot

        public Boolean resizeAzureVM(String vmName, string vmNewSize)
        {
            try
            {
                Boolean isSuccess;
                String error;
                // Loads the VM model, changes its size and sends it back with Update-AzureRmVM.
                // Unlike expandOSHardDisk, no status check is made first.
                string groupName = vmName + "_RG";
                string psCommand = "$vmSize='" + escapeQuoted(vmNewSize) + "'\n";
                psCommand += "$vm = Get-AzureRmVM -ResourceGroupName '" + escapeQuoted(groupName) + "' -Name '" + escapeQuoted(vmName) + "'\n";
                // PowerShell property names ignore case, so vmSize reaches the size property of
                // the hardware profile.
                psCommand += "$vm.HardwareProfile.vmSize = $vmSize\n";
                psCommand += "Update-AzureRmVM -ResourceGroupName '" + escapeQuoted(groupName) + "' -VM $vm";
                Utils.runPowerShellCommand(_runspace, psCommand, out isSuccess, out error);
                if (!isSuccess)
                {
                    throw new Exception(error);
                }
                return isSuccess;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public Boolean takeSnapshot(String vmName, String groupName, String snapshotName, String storageAccount, String storageAccountKey)
        {
            String psCommand = "";
            // The script works on the disk blob name createVM gives the OS disk. The copy is named
            // <vmName>-<snapshotName>.vhd, so Web01 with snapshot before gives Web01-before.vhd.
            psCommand = psCommand + "$diskBlob = '" + vmName + ".vhd'\n";
            psCommand = psCommand + "$snapshotDiskBlob = '" + vmName + "-" + snapshotName + ".vhd'\n";
            // The VM is stopped and a storage context is opened with the account key before any
            // blob is read or copied.
            psCommand = psCommand + "Stop-AzureRmVM -ResourceGroupName '" + groupName + "' -Name '" + vmName + "' -Force -Verbose\n";
            psCommand = psCommand + "$ctx = New-AzureStorageContext -StorageAccountName '" + storageAccount +
                "' -StorageAccountKey '" + storageAccountKey + "'\n";
            // The blob list is filtered to the snapshot name and counted. The copy runs only when
            // the count is 0, so an existing snapshot with the same name is kept, not overwritten.
            psCommand += "$blobCount = Get-AzureStorageBlob -Container vhds -Context $ctx | where { $_.Name -eq $snapshotDiskBlob } | Measure | % { $_.Count }\n";
            psCommand += "if ($blobCount -eq 0)\n";
            psCommand += "{\n";
            psCommand += "$copy = Start-AzureStorageBlobCopy -SrcBlob $diskBlob -SrcContainer \"vhds\" -DestBlob $snapshotDiskBlob -DestContainer \"vhds\" -Context $ctx -Verbose\n";
            psCommand += "$status = $copy | Get-AzureStorageBlobCopyState\n";
            psCommand += "$status\n";
            // Polls the copy state every 10 seconds while Status is Pending and outputs each
            // state, so the script ends only after the copy has left Pending.
            psCommand += "While($status.Status -eq \"Pending\"){\n";
            psCommand += "$status = $copy | Get-AzureStorageBlobCopyState\n";
            psCommand += "Start-Sleep 10\n";
            psCommand += "$status\n";
            psCommand += "}\n";
            psCommand += "}\n";
            // The script is written to the console with the storage key replaced by asterisks. The
            // IsNullOrEmpty guard is needed because String.Replace throws on a null or empty
            // search string.
            Console.WriteLine("psCommand=" + (String.IsNullOrEmpty(storageAccountKey) ? psCommand : psCommand.Replace(storageAccountKey, "********")));
            return true;
        }


        public Boolean restoreSnapshot(String vmName, String vmSize, String groupName, String location,
            String snapshotName, String osType, String networkName, String subnetName,
            String storageAccount, String storageAccountKey)
        {
            // Builds one script that tears down the VM and its network pieces and rebuilds them
            // around the snapshot. It uses the same names createVM gives, so for Web01 it works on
            // Web01.vhd, Web01-public-nic and Web01-public-nic-ip1.
            String psCommand = "$vnetName= '" + networkName + "'\n";
            psCommand = psCommand + "$resourceGroupName= '" + groupName + "'\n";
            psCommand = psCommand + "$vmName= '" + vmName + "'\n";
            psCommand = psCommand + "$vmSize= '" + vmSize + "'\n";
            psCommand = psCommand + "$location= '" + location + "'\n";
            psCommand = psCommand + "$diskBlob = '" + vmName + ".vhd'\n";
            psCommand = psCommand + "$snapshotDiskBlob = '" + vmName + "-" + snapshotName + ".vhd'\n";
            psCommand = psCommand + "$nicName='" + vmName + "-public-nic'\n";
            psCommand = psCommand + "$publicIpName='" + vmName + "-public-nic-ip1'\n";
            psCommand = psCommand + "$diskName='" + vmName + "'\n";
            psCommand = psCommand + "$storageAcc=Get-AzureRmStorageAccount -ResourceGroupName $resourceGroupName -Name '" + storageAccount + "'\n";
            psCommand += "$vhdUri=$storageAcc.PrimaryEndpoints.Blob.ToString() + \"vhds/\" + $diskName  + \".vhd\"\n";
            string osTypestr = "-Windows";
            // WINDOWS, in any letter case, appends -Windows to the Set-AzureRmVMOSDisk line; any
            // other osType appends nothing.
            if (!osType.ToUpper().Equals("WINDOWS"))
            {
                osTypestr = "";
            }
            psCommand = psCommand + "$ctx = New-AzureStorageContext -StorageAccountName '" + storageAccount +
                "' -StorageAccountKey '" + storageAccountKey + "'\n";
            // The VM is removed before its disk blob, and the NIC before the public IP it
            // references. An attached VHD blob and an IP still bound to a NIC cannot be deleted.
            psCommand = psCommand + "Remove-AzureRmVM -ResourceGroupName '" + groupName + "' -Name '" + vmName + "' -Force -Verbose\n";
            psCommand += "Remove-AzureStorageBlob -Blob $diskBlob -Container \"vhds\" -Context $ctx -Verbose\n";
            psCommand = psCommand + "Remove-AzureRmNetworkInterface -Name $nicName -ResourceGroupName '" + groupName +
                "' -Force -Verbose\n";
            psCommand = psCommand + "Remove-AzureRmPublicIpAddress -Name $publicIpName -ResourceGroupName '" + groupName +
                "' -Force -Verbose\n";
            // The snapshot blob is copied back under the original disk name, with the same
            // 10-second Pending poll as takeSnapshot, so the VHD is complete before the VM is
            // rebuilt.
            psCommand += "$copy = Start-AzureStorageBlobCopy -SrcBlob $snapshotDiskBlob -SrcContainer \"vhds\" -DestBlob $diskBlob -DestContainer \"vhds\" -Context $ctx -Verbose\n";
            psCommand += "$status = $copy | Get-AzureStorageBlobCopyState\n";
            psCommand += "$status\n";
            psCommand += "While($status.Status -eq \"Pending\"){\n";
            psCommand += "$status = $copy | Get-AzureStorageBlobCopyState\n";
            psCommand += "Start-Sleep 10\n";
            psCommand += "$status\n";
            psCommand += "}\n";
            // The virtual network is looked up in groupName itself, whereas createVM reads it from
            // a separate network group.
            psCommand += "$vnet = Get-AzureRmVirtualNetwork -Name $vnetName -ResourceGroupName $resourceGroupName\n";
            psCommand = psCommand + "$subnet = Get-AzureRmVirtualNetworkSubnetConfig -VirtualNetwork $vnet -Name '" + subnetName + "'\n";
            // The public IP is recreated with Static allocation, where createVM uses Dynamic.
            psCommand += "$pip = New-AzureRmPublicIpAddress -Name $publicIpName -ResourceGroupName $resourceGroupName -Location $location -AllocationMethod Static -Verbose\n";
            psCommand += "$nic = New-AzureRmNetworkInterface -Name $nicName -ResourceGroupName $resourceGroupName -Location $location -SubnetId $subnet.Id -PublicIpAddressId $pip.Id -Verbose\n";
            psCommand += "$vm = New-AzureRmVMConfig -VMName $vmName -VMSize $vmSize\n";
            psCommand += "$vm = Add-AzureRmVMNetworkInterface -VM $vm -Id $nic.Id\n";
            // -CreateOption attach reuses the restored VHD at $vhdUri instead of building a disk
            // from an image.
            psCommand = psCommand + "$vm = Set-AzureRmVMOSDisk -VM $vm -Name $diskName -VhdUri $vhdUri -CreateOption attach " + osTypestr + "\n";
            psCommand += "New-AzureRmVM -ResourceGroupName $resourceGroupName -Location $location -VM $vm -Verbose\n";
          

            // As in takeSnapshot, the key is masked before printing, and the method then returns
            // true.
            Console.WriteLine("psCommand=" + (String.IsNullOrEmpty(storageAccountKey) ? psCommand : psCommand.Replace(storageAccountKey, "********")));
            return true;
        }
        #endregion

        /// <summary>
        /// Closes the shared runspace. Nothing here reopens it, so any later call on this instance
        /// sends its script to a closed runspace.
        /// </summary>
        public void dispose()
        {
            _runspace.Close();
        }
    }
}
