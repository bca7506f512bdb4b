/*
 * Implements IVirtualization for Azure in two parts: a set of wizard steps that return UI control
 * descriptions, and a set of machine operations. GetConfigurationMetaData and
 * GetOSTemplateConfigMetaData read key/value rows from JSON, pick a branch by StepName, and query
 * an AzureRmIaaSHandler to fill cascading select lists (subscription, resource group, virtual
 * network, subnet; publisher, offer, SKU, version). Each control's ActionMetaData names the step
 * the UI calls back with, which drives the next round. The VM actions each parse connection
 * settings through GetConfigurationData, log in, run one handler call, dispose the handler, and
 * serialize an anonymous result object. The class holds no instance state beyond constant key
 * names, and every handler query here is preceded by a loginToAzure call on that handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using HC.Common.Hooks.Interfaces;
using HookVirtualizationAmazon.Objects;
using Newtonsoft.Json.Linq;

namespace HookVirtualizationAmazon.Azure
{
    /// <summary>
    /// 
    /// 
    /// To run the script successfully on server, you should follow the following instruction to configure Azure PowerShell Cmdlets
    ///==========================================================================================================================
    /// 
    /// Set the Execution Policy in PowerShell (Run all these 2 commands)
    /// =================================================================
    /// Set-ExecutionPolicy Restricted
    /// Set-ExecutionPolicy -ExecutionPolicy Unrestricted
    /// 
    /// Set the Execution Policy in Registry:
    /// =====================================
    /// KEY 64 Bit: HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell - Value: "ExecutionPolicy"="Unrestricted"
    /// KEY 32 Bit: HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\PowerShell\1\ShellIds\Microsoft.PowerShell - Value: "ExecutionPolicy"="Unrestricted"
    /// 
    /// After creating Key, you should give FULL access to the folder PowerShell to the user Everyone.
    /// Folder Path: C:\windows\system32\config\systemprofile\AppData\Roaming\Microsoft\Windows\PowerShell
    /// 
    /// Install Azure Resource Manager
    /// ==============================
    /// http://microsoft.github.io/AzureTools/ - Download Windows (x64)
    /// After installing this, you should restart the server and after first login it may take some time to take some time to login. Just wait for some time and try again.
    /// 
    /// </summary>
    public class Azure : IVirtualization
    {
        /// <summary>
        /// Keys for the connection settings. Each one serves twice: as the SystemName looked up in
        /// incoming rows, and as the SystemName of the control emitted for it. A value the UI sends
        /// back under a control's name is therefore found again by GetDataValue or
        /// GetConfigurationData on the next call. Renaming one of these breaks that round trip for
        /// configurations already stored.
        /// </summary>
        private const string _azureusernameFieldName = "azureusername";
        private const string _azureuserpasswordFieldName = "azureuserpassword";
        private const string _azuresubscriptionIdFieldName = "azuresubscriptionId";
        private const string _azurenetworkresourcegroupFieldName = "azurenetworkresourcegroup";
        private const string _azurevirtualnetworknameFieldName = "azurevirtualnetworkname";
        private const string _azuresubnetnameFieldName = "azuresubnetname";
        private const string _azurelocationFieldName = "azurelocation";

        /// <summary>
        /// Keys for the OS template step, used the same two ways. They are read from the OS
        /// template JSON by GetOSTemplateConfigMetaData and GetOSTempData, and they name the
        /// publisher, offer, SKU, version and OS type controls.
        /// </summary>
        private const string _azurepublisherFieldName = "azurepublisher";
        private const string _azureofferFieldName = "azureoffer";
        private const string _azureskusFieldName = "azureskus";
        private const string _azureversionFieldName = "azureversion";
        private const string _azureostypeFieldName = "azureostype";

        /// <summary>
        /// Get the required starting UI information for the provider
        /// </summary>
        /// <param name="jsonInput">
        /// Key/ value pair list
        /// 
        /// StepName:string
        /// 
        /// Data:
        /// username : Username
        /// password : Password
        /// </param>
        /// <returns>
        /// IaaSconfigMetaData Object in JSON
        /// </returns>
        public string GetConfigurationMetaData(string jsonInput, out string errorCode)
        {
            //Get the values from the Input keys
            string azureusername = "";
            // Every setting starts as an empty string, so a key missing from the input reaches the
            // controls as an empty Default and the guards below skip handler queries that need it.
            string azureuserpassword = "";
            string azuresubscriptionId = "";
            string azurenetworkresourcegroup = "";
            string azurevirtualnetworkname = "";
            string azuresubnetname = "";
            string azurelocation = "";

            // An empty step name selects the first-step branch of the switch. That happens both
            // for a first call and when the input is empty or has no StepName.
            string stepName = "";
            List<IaasKeyValuePair> rows = null;
            // Default result code. The ValidateCred path overwrites it through its own out
            // parameter, and the empty-input branch below replaces it.
            errorCode = "91000171";
            // On empty input, stepName stays "" and rows stays null. The first-step controls are
            // still built, with empty defaults, and only errorCode differs.
            if (!String.IsNullOrEmpty(jsonInput))
            {
                // A JSON literal null yields a null object and is skipped. Malformed JSON throws
                // from Json.NET, and nothing in this method catches the exception.
                IaasConfigs paramIn = JsonConvert.DeserializeObject<IaasConfigs>(jsonInput);
                if (paramIn != null)
                {
                    // The null-coalesce makes a payload without StepName behave exactly like a
                    // first call, rather than matching no case.
                    stepName = paramIn.StepName ?? "";
                    // Rows may be null if the payload has no Data. GetDataValue returns "" in that
                    // case, so every lookup below still yields an empty string.
                    rows = paramIn.Data;

                    //Getting default values for this scripts
                    azureusername = GetDataValue(rows, _azureusernameFieldName);
                    azureuserpassword = GetDataValue(rows, _azureuserpasswordFieldName);
                    azuresubscriptionId = GetDataValue(rows, _azuresubscriptionIdFieldName);
                    azurenetworkresourcegroup = GetDataValue(rows, _azurenetworkresourcegroupFieldName);
                    azurevirtualnetworkname = GetDataValue(rows, _azurevirtualnetworknameFieldName);
                    azuresubnetname = GetDataValue(rows, _azuresubnetnameFieldName);
                    azurelocation = GetDataValue(rows, _azurelocationFieldName);
                }
            }
            else
            {
                errorCode = "91000010";
            }

            // IsLast starts false and each loading branch sets it true. The first step without
            // stored credentials and any step name not listed in the switch leave it false. An
            // unlisted step name also leaves Controls empty.
            IaasConfigMetaData configMetaData = new IaasConfigMetaData { IsLast = false };
            switch (stepName)
            {
                case "":
                    // First wizard page: user name, password, and a button. The button's
                    // ActionMetaData makes the UI call back with StepName "ValidateCredentials"
                    // and the two credential fields, which lands in the case just below.
                    configMetaData.Controls.AddRange(new List<DynamicCtrlMeta>
                    {
                        //adding admin user name
                        new DynamicCtrlMeta
                        {
                            DisplayName = "Azure Admin User",
                            SystemName = _azureusernameFieldName,
                            Type = "text",
                            Value = "",
                            Default = azureusername
                        },
                        //adding Azure admin user password
                        new DynamicCtrlMeta
                        {
                            DisplayName = "Azure Admin Password",
                            SystemName = _azureuserpasswordFieldName,
                            Type = "password",
                            Value = "",
                            Default = azureuserpassword
                        },
                        //adding btnValidate button
                        new DynamicCtrlMeta
                        {
                            DisplayName = "Validate Credentials",
                            SystemName = "btnvalidate",
                            Type = "button",
                            StepName = new ActionMetaData
                            {
                                StepName = "ValidateCredentials",
                                Event = "onclick",
                                Fields = new List<string>
                                {
                                    _azureusernameFieldName, _azureuserpasswordFieldName
                                }
                            }
                        }
                    });
                    // When both credentials arrive with the first call, for example when an
                    // existing configuration is reopened, the full cascade is loaded right away.
                    // The user does not need to press the button first. Without either value only
                    // the three controls above are returned.
                    if (!string.IsNullOrEmpty(azureusername) && !string.IsNullOrEmpty(azureuserpassword))
                    {
                        // ValidateCred appends the subscription, network and region selects after
                        // the credential controls, so the UI receives one combined list.
                        ValidateCred(ref configMetaData, azureusername, azureuserpassword, azuresubscriptionId,
                            azurenetworkresourcegroup, azurevirtualnetworkname, azuresubnetname, azurelocation,
                            out errorCode);
                    }
                    break;
                case "ValidateCredentials":
                    // Button callback: the same cascade as above, but without the credential
                    // controls. Only the selects produced by ValidateCred are returned.
                    ValidateCred(ref configMetaData, azureusername, azureuserpassword, azuresubscriptionId,
                        azurenetworkresourcegroup, azurevirtualnetworkname, azuresubnetname, azurelocation,
                        out errorCode);
                    break;
                // Callback from the Subscription Id select. The handler logs in with the chosen
                // subscription, and the resource group, virtual network, subnet and region selects
                // are rebuilt for it.
                case "LoadSubscriptionsDetail":
                    {
                        configMetaData.IsLast = true;

                        AzureRmIaaSHandler handler = new AzureRmIaaSHandler();
                        // Unlike ValidateCred, this login passes the subscription directly. The
                        // group, network and subnet queries below therefore run against the
                        // subscription the user just chose.
                        handler.loginToAzure(azureusername, azureuserpassword, azuresubscriptionId);

                        //Getting affected Resource groups
                        List<string> resourceGroupNames = handler.getAzureResourceGroupNames();
                        // A select's options travel as one comma-joined string. An empty list is
                        // replaced by a placeholder sentence, which then shows as the single
                        // option.
                        string drpResourceGroupNameValues = String.Join(",", resourceGroupNames.ToArray());
                        if (String.IsNullOrEmpty(drpResourceGroupNameValues))
                        {
                            drpResourceGroupNameValues = "No network resource group found";
                        }
                        configMetaData.Controls.Add(new DynamicCtrlMeta
                        {
                            DisplayName = "Network Resource Group",
                            SystemName = _azurenetworkresourcegroupFieldName,
                            Type = "select",
                            Value = drpResourceGroupNameValues,
                            Default = azurenetworkresourcegroup,
                            StepName = new ActionMetaData
                            {
                                StepName = "LoadNetworkResourceDetail",
                                Event = "onchange",
                                Fields = new List<string>
                                {
                                    _azureusernameFieldName, _azureuserpasswordFieldName, _azuresubscriptionIdFieldName, _azurenetworkresourcegroupFieldName
                                }
                            }

                        });
                       
                        //Loading Virtual Networks based on Resource Group
                        azurenetworkresourcegroup = (resourceGroupNames.Count > 0) ? resourceGroupNames.FirstOrDefault() : "";                        

                        // The group was just reset to the first group listed, whatever the
                        // incoming selection was. Example: groups [g1, g2] with g2 stored leaves
                        // the Default at g2, but the networks are listed for g1. With no groups
                        // the handler is not called and the list is empty.
                        List<string> virtualnetworkNames = !String.IsNullOrEmpty(azurenetworkresourcegroup) ? handler.getAzureVnets(azurenetworkresourcegroup) : new List<string>();
                        string drpVirtualnetworkNameValues = String.Join(",", virtualnetworkNames.ToArray());
                        if (String.IsNullOrEmpty(drpVirtualnetworkNameValues))
                        {
                            drpVirtualnetworkNameValues = "No virtual network name found";
                        }
                        configMetaData.Controls.Add(new DynamicCtrlMeta
                        {
                            DisplayName = "Virtual Network Name",
                            SystemName = _azurevirtualnetworknameFieldName,
                            Type = "select",
                            Value = drpVirtualnetworkNameValues,       
                            Default = azurevirtualnetworkname,
                            StepName = new ActionMetaData
                            {
                                StepName = "LoadVirtualNetworkDetail",
                                Event = "onchange",
                                Fields = new List<string>
                                {
                                    _azureusernameFieldName, _azureuserpasswordFieldName, _azuresubscriptionIdFieldName, _azurenetworkresourcegroupFieldName,
                                    _azurevirtualnetworknameFieldName
                                }
                            }
                        });
                        //Loading Subnet based on Virtual Network Name
                        azurevirtualnetworkname = (virtualnetworkNames.Count > 0) ? virtualnetworkNames.FirstOrDefault() : "";

                        // Subnets need both a network and a group. If either is empty the handler
                        // is skipped and the placeholder text is shown.
                        List<string> subnetNames = !String.IsNullOrEmpty(azurevirtualnetworkname) && !String.IsNullOrEmpty(azurenetworkresourcegroup) ? handler.getAzureVnetSubnet(azurevirtualnetworkname, azurenetworkresourcegroup) : new List<string>();
                        string drpSubnetNameValues = String.Join(",", subnetNames.ToArray());
                        if (String.IsNullOrEmpty(drpSubnetNameValues))
                        {
                            drpSubnetNameValues = "No subnet name found";
                        }
                        configMetaData.Controls.Add(new DynamicCtrlMeta
                        {
                            DisplayName = "Subnet Name",
                            SystemName = _azuresubnetnameFieldName,
                            Type = "select",
                            Value = drpSubnetNameValues,
                            Default = azuresubnetname
                        });

                        //Loading Regions
                        string drpAzureRegionValues = GetAzureRegions();
                        // Region options come from the fixed list in GetAzureRegions and not from
                        // the handler. The stored location is passed through as Default.
                        configMetaData.Controls.Add(new DynamicCtrlMeta
                        {
                            DisplayName = "Select Region",
                            SystemName = _azurelocationFieldName,
                            Type = "select",
                            Value = drpAzureRegionValues,
                            Default = azurelocation
                        });                                          

                        // Dispose is reached only if every call above returned normally. This
                        // method has no try/finally around the handler.
                        handler.dispose();
                        break;
                    }
                // Callback from the Network Resource Group select. The incoming group is used as
                // chosen, and only the virtual network, subnet and region selects are rebuilt.
                case "LoadNetworkResourceDetail":
                    {
                        configMetaData.IsLast = true;

                        AzureRmIaaSHandler handler = new AzureRmIaaSHandler();
                        // Each callback creates and logs in a new handler; no handler is kept
                        // between calls.
                        handler.loginToAzure(azureusername, azureuserpassword, azuresubscriptionId);

                        //Loading Virtual Networks based on Resource Group
                        List<string> virtualnetworkNames = !String.IsNullOrEmpty(azurenetworkresourcegroup) ? handler.getAzureVnets(azurenetworkresourcegroup) : new List<string>();
                        string drpVirtualnetworkNameValues = String.Join(",", virtualnetworkNames.ToArray());
                        if (String.IsNullOrEmpty(drpVirtualnetworkNameValues))
                        {
                            drpVirtualnetworkNameValues = "No virtual network name found";
                        }
                        configMetaData.Controls.Add(new DynamicCtrlMeta
                        {
                            DisplayName = "Virtual Network Name",
                            SystemName = _azurevirtualnetworknameFieldName,
                            Type = "select",
                            Value = drpVirtualnetworkNameValues,
                            Default = azurevirtualnetworkname,
                            StepName = new ActionMetaData
                            {
                                StepName = "LoadVirtualNetworkDetail",
                                Event = "onchange",
                                Fields = new List<string>
                                {
                                    _azureusernameFieldName, _azureuserpasswordFieldName, _azuresubscriptionIdFieldName, _azurenetworkresourcegroupFieldName,
                                    _azurevirtualnetworknameFieldName
                                }
                            }
                        });
                        //Loading Subnet based on Virtual Network Name
                        azurevirtualnetworkname = (virtualnetworkNames.Count > 0) ? virtualnetworkNames.FirstOrDefault() : "";

                        // The subnets belong to the first network of the chosen group. The network
                        // name was reset to that first entry just above, so a stored network
                        // selection does not affect this list.
                        List<string> subnetNames = !String.IsNullOrEmpty(azurevirtualnetworkname) && !String.IsNullOrEmpty(azurenetworkresourcegroup) ? handler.getAzureVnetSubnet(azurevirtualnetworkname, azurenetworkresourcegroup) : new List<string>();
                        string drpSubnetNameValues = String.Join(",", subnetNames.ToArray());
                        if (String.IsNullOrEmpty(drpSubnetNameValues))
                        {
                            drpSubnetNameValues = "No subnet name found";
                        }
                        configMetaData.Controls.Add(new DynamicCtrlMeta
                        {
                            DisplayName = "Subnet Name",
                            SystemName = _azuresubnetnameFieldName,
                            Type = "select",
                            Value = drpSubnetNameValues,
                            Default = azuresubnetname
                        });

                        //Loading Regions
                        string drpAzureRegionValues = GetAzureRegions();
                        configMetaData.Controls.Add(new DynamicCtrlMeta
                        {
                            DisplayName = "Select Region",
                            SystemName = _azurelocationFieldName,
                            Type = "select",
                            Value = drpAzureRegionValues,
                            Default = azurelocation
                        });     

                        handler.dispose();
                        break;
                    }
                // Callback from the Virtual Network Name select. Both the group and the network
                // come from the input, so only the subnet and region selects are returned.
                case "LoadVirtualNetworkDetail":
                    {
                        configMetaData.IsLast = true;

                        AzureRmIaaSHandler handler = new AzureRmIaaSHandler();
                        handler.loginToAzure(azureusername, azureuserpassword, azuresubscriptionId);


                        //Loading Subnet based on Virtual Network Name
                        List<string> subnetNames = !String.IsNullOrEmpty(azurevirtualnetworkname) && !String.IsNullOrEmpty(azurenetworkresourcegroup) ? handler.getAzureVnetSubnet(azurevirtualnetworkname, azurenetworkresourcegroup) : new List<string>();
                        string drpSubnetNameValues = String.Join(",", subnetNames.ToArray());
                        if (String.IsNullOrEmpty(drpSubnetNameValues))
                        {
                            drpSubnetNameValues = "No subnet name found";
                        }
                        configMetaData.Controls.Add(new DynamicCtrlMeta
                        {
                            DisplayName = "Subnet Name",
                            SystemName = _azuresubnetnameFieldName,
                            Type = "select",
                            Value = drpSubnetNameValues,
                            Default = azuresubnetname
                        });

                        //Loading Regions
                        string drpAzureRegionValues = GetAzureRegions();
                        configMetaData.Controls.Add(new DynamicCtrlMeta
                        {
                            DisplayName = "Select Region",
                            SystemName = _azurelocationFieldName,
                            Type = "select",
                            Value = drpAzureRegionValues,
                            Default = azurelocation
                        });       

                        handler.dispose();
                        break;
                    }
            }
            
            // The controls, IsLast and any other fields of the metadata object are serialized as
            // the method's string result. errorCode goes back separately through the out
            // parameter.
            return JsonConvert.SerializeObject(configMetaData);
        }

        /// <summary>
        /// Runs the whole connection cascade after a credential check. It adds one select each for
        /// subscription, resource group, network, subnet and region, in that order. A selection
        /// left empty is filled with the first listed value, so each later query has a parent to
        /// work from. Any exception stops adding controls and sets the error code; controls added
        /// before the failure stay in config.
        /// </summary>
        private void ValidateCred(ref IaasConfigMetaData config, string username, string userpassword, string azuresubscriptionId,
                    string azurenetworkresourcegroup,string azurevirtualnetworkname,string azuresubnetname,string azurelocation, out string errorCode)
        {
            // IsLast is set before any Azure call, so the caller sees it as true even when the
            // login fails.
            config.IsLast = true;
            errorCode = "91000171";

            AzureRmIaaSHandler handler = new AzureRmIaaSHandler();

            // The flag lets the code after the catch tell success from failure without rethrowing.
            bool isErrorOccured = false;
            try
            {
                // The first login has no subscription. It checks the credentials and makes the
                // subscription list available. A failure here throws into the catch below.
                handler.loginToAzure(username, userpassword);

                List<string> subscriptionids = handler.getAzureSubscriptionIds();
                string drpSubscriptionIdValues = String.Join(",", subscriptionids.ToArray());
                if (String.IsNullOrEmpty(drpSubscriptionIdValues))
                {
                    drpSubscriptionIdValues = "No subscription found";
                }
                // The subscription select calls back with "LoadSubscriptionsDetail" and sends the
                // credentials plus the chosen id.
                config.Controls.Add(new DynamicCtrlMeta
                {
                    DisplayName = "Subscription Id",
                    SystemName = _azuresubscriptionIdFieldName,
                    Type = "select",
                    Value = drpSubscriptionIdValues,
                    Default = azuresubscriptionId,
                    StepName = new ActionMetaData
                    {
                        StepName = "LoadSubscriptionsDetail",
                        Event = "onchange",
                        Fields = new List<string>
                                {
                                    _azureusernameFieldName, _azureuserpasswordFieldName, _azuresubscriptionIdFieldName
                                }
                    }

                });

                //Loading Resource Group based on Subscription Id
                if (String.IsNullOrEmpty(azuresubscriptionId))
                {
                    // Only an empty selection is replaced. Example: subscriptions [s1, s2] with
                    // none stored picks s1; a stored s2 is kept. With no subscriptions the id
                    // stays "".
                    azuresubscriptionId = (subscriptionids.Count > 0) ? subscriptionids.FirstOrDefault() : "";
                }

                // Logs in a second time with the resolved subscription, so the group lookup is
                // scoped to it. The first login could not be scoped because the id was not yet
                // known.
                handler.loginToAzure(username, userpassword, azuresubscriptionId);
                //Getting affected Resource groups
                List<string> resourceGroupNames = handler.getAzureResourceGroupNames();
                string drpResourceGroupNameValues = String.Join(",", resourceGroupNames.ToArray());
                if (String.IsNullOrEmpty(drpResourceGroupNameValues))
                {
                    drpResourceGroupNameValues = "No network resource group found";
                }
                // The resource group select calls back with "LoadNetworkResourceDetail", which the
                // caller routes to its matching case.
                config.Controls.Add(new DynamicCtrlMeta
                {
                    DisplayName = "Network Resource Group",
                    SystemName = _azurenetworkresourcegroupFieldName,
                    Type = "select",
                    Value = drpResourceGroupNameValues,
                    Default = azurenetworkresourcegroup,
                    StepName = new ActionMetaData
                    {
                        StepName = "LoadNetworkResourceDetail",
                        Event = "onchange",
                        Fields = new List<string>
                                {
                                    _azureusernameFieldName, _azureuserpasswordFieldName, _azuresubscriptionIdFieldName, _azurenetworkresourcegroupFieldName
                                }
                    }

                });

                //Loading Virtual Networks based on Resource Group
                if (String.IsNullOrEmpty(azurenetworkresourcegroup))
                {
                    // As with the subscription, a stored group is kept and only an empty one falls
                    // back to the first listed group.
                    azurenetworkresourcegroup = (resourceGroupNames.Count > 0) ? resourceGroupNames.FirstOrDefault() : "";
                }
                
                // With no group available the handler is not asked for networks, and the select
                // shows the placeholder.
                List<string> virtualnetworkNames = !String.IsNullOrEmpty(azurenetworkresourcegroup) ? handler.getAzureVnets(azurenetworkresourcegroup) : new List<string>();
                string drpVirtualnetworkNameValues = String.Join(",", virtualnetworkNames.ToArray());
                if (String.IsNullOrEmpty(drpVirtualnetworkNameValues))
                {
                    drpVirtualnetworkNameValues = "No virtual network name found";
                }
                config.Controls.Add(new DynamicCtrlMeta
                {
                    DisplayName = "Virtual Network Name",
                    SystemName = _azurevirtualnetworknameFieldName,
                    Type = "select",
                    Value = drpVirtualnetworkNameValues,
                    Default = azurevirtualnetworkname,
                    StepName = new ActionMetaData
                    {
                        StepName = "LoadVirtualNetworkDetail",
                        Event = "onchange",
                        Fields = new List<string>
                                {
                                    _azureusernameFieldName, _azureuserpasswordFieldName, _azuresubscriptionIdFieldName, _azurenetworkresourcegroupFieldName,
                                    _azurevirtualnetworknameFieldName
                                }
                    }
                });
                //Loading Subnet based on Virtual Network Name
                if (String.IsNullOrEmpty(azurevirtualnetworkname))
                {
                    // A stored network name is kept even if it is not in the list just fetched.
                    // The subnet query then uses that stored name.
                    azurevirtualnetworkname = (virtualnetworkNames.Count > 0) ? virtualnetworkNames.FirstOrDefault() : "";
                }

                // Both names must be non-empty before the handler is called. Otherwise an empty
                // list leads to the placeholder option.
                List<string> subnetNames = !String.IsNullOrEmpty(azurevirtualnetworkname) && !String.IsNullOrEmpty(azurenetworkresourcegroup) ? handler.getAzureVnetSubnet(azurevirtualnetworkname, azurenetworkresourcegroup) : new List<string>();
                string drpSubnetNameValues = String.Join(",", subnetNames.ToArray());
                if (String.IsNullOrEmpty(drpSubnetNameValues))
                {
                    drpSubnetNameValues = "No subnet name found";
                }
                config.Controls.Add(new DynamicCtrlMeta
                {
                    DisplayName = "Subnet Name",
                    SystemName = _azuresubnetnameFieldName,
                    Type = "select",
                    Value = drpSubnetNameValues,
                    Default = azuresubnetname
                });

                //Loading Regions
                string drpAzureRegionValues = GetAzureRegions();
                // The region select is added last and needs no Azure call. It carries no callback,
                // so changing it triggers no further step.
                config.Controls.Add(new DynamicCtrlMeta
                {
                    DisplayName = "Select Region",
                    SystemName = _azurelocationFieldName,
                    Type = "select",
                    Value = drpAzureRegionValues,
                    Default = azurelocation
                });      

            }
            catch(Exception)
            {
                // Any exception from login or a query ends up here. The method then reports this
                // code instead of the default.
                errorCode = "91000150";
                isErrorOccured = true;
            }
            
            // The code set at entry is written again on success. The result is the same whether
            // the try block finished normally or not.
            if (!isErrorOccured)
            {
                errorCode = "91000171";
            }

            // Placed after the try/catch, so the handler is disposed on both the success path and
            // the failure path.
            handler.dispose();
        }

        /// <summary>
        /// Get the OS template UI information for the provider
        /// </summary>
        /// <param name="jsonInput">
        /// StepName:string
        /// Data: azurepublisher, azureoffer, azureskus, azureversion, azureostype
        /// </param>
        /// <param name="jsonServerConfigurations">
        /// Data: azureusername, azureuserpassword, azuresubscriptionId, azurelocation
        /// </param>
        public string GetOSTemplateConfigMetaData(string jsonInput, string jsonServerConfigurations, out string errorCode)
        {
            // All values start empty. OS template values come from jsonInput; credentials,
            // subscription, network and location come from jsonServerConfigurations.
            string username = "", userpassword = "", azuresubscriptionId = "", azurenetworkresourcegroup = "", azurevirtualnetworkname = "", azurepublisher = "", azureoffer = "", azureskus = "", azureversion = "", azureostype = "", azuresubnetname = "", azurelocation = "";
            string stepName = "";
            List<IaasKeyValuePair> rows = null;
            errorCode = "91000171";
            // Both JSON strings are required. If either is empty, errorCode becomes the input code
            // and stepName stays "", so the first-step branch still runs with empty values.
            if (!String.IsNullOrEmpty(jsonInput) && !String.IsNullOrEmpty(jsonServerConfigurations))
            {
                IaasConfigs objOsTempInputJson = JsonConvert.DeserializeObject<IaasConfigs>(jsonInput);
                // The server configuration is the stored result of the connection wizard. It
                // supplies the login and the location used for every image query below.
                IaasConfigs objServerInputJson = JsonConvert.DeserializeObject<IaasConfigs>(jsonServerConfigurations);
                if (objOsTempInputJson != null)
                {
                    stepName = objOsTempInputJson.StepName ?? "";
                    rows = objOsTempInputJson.Data;

                    //Getting default values for this scripts
                    azurepublisher = GetDataValue(rows, _azurepublisherFieldName);
                    azureoffer = GetDataValue(rows, _azureofferFieldName);
                    azureskus = GetDataValue(rows, _azureskusFieldName);
                    azureversion = GetDataValue(rows, _azureversionFieldName);
                    azureostype = GetDataValue(rows, _azureostypeFieldName);
                }
                // The same rows variable is reused. After this point it holds the server rows, not
                // the template rows.
                if (objServerInputJson != null)
                {
                    rows = objServerInputJson.Data;

                    //Getting default values for this scripts
                    username = GetDataValue(rows, _azureusernameFieldName);
                    userpassword = GetDataValue(rows, _azureuserpasswordFieldName);
                    azuresubscriptionId = GetDataValue(rows, _azuresubscriptionIdFieldName);
                    azurenetworkresourcegroup = GetDataValue(rows, _azurenetworkresourcegroupFieldName);
                    azurevirtualnetworkname = GetDataValue(rows, _azurevirtualnetworknameFieldName);
                    azuresubnetname = GetDataValue(rows, _azuresubnetnameFieldName);
                    azurelocation = GetDataValue(rows, _azurelocationFieldName);
                }

            }
            else
            {
                errorCode = "91000010";
            }
            IaasConfigMetaData configMetaData = new IaasConfigMetaData { IsLast = false };

            // Each case rebuilds only the controls below the one that triggered it. "" sends all
            // five, LoadPublisherDetails four, LoadOfferDetails three and LoadSkusDetails two.
            switch (stepName)
            {
                // First OS template step. Publishers are listed for the stored location, and each
                // empty selection is filled with the first entry at each level. That way the
                // offer, SKU and version lists can be fetched in the same call.
                case "":
                    {
                        configMetaData.IsLast = true;

                        AzureRmIaaSHandler handler = new AzureRmIaaSHandler();
                        handler.loginToAzure(username, userpassword, azuresubscriptionId);

                        //Getting Publishers
                        List<string> publisherNames = handler.getPublisherNames(azurelocation);
                        string drpPublisherValues = String.Join(",", publisherNames.ToArray());
                        if (String.IsNullOrEmpty(drpPublisherValues))
                        {
                            drpPublisherValues = "No publisher found";
                        }
                        
                        if (String.IsNullOrEmpty(azurepublisher))
                        {

                            // Only an empty publisher falls back to the first entry. Example:
                            // publishers [p1, p2] with p2 stored keeps p2, and offers are then
                            // listed for p2.
                            azurepublisher = (publisherNames.Count > 0) ? publisherNames.FirstOrDefault() : "";
                        }

                        //Loading Offers based on publisher
                        List<string> offerNames = !String.IsNullOrEmpty(azurelocation) && !String.IsNullOrEmpty(azurepublisher) ? handler.getPublisherOfferings(azurelocation, azurepublisher) : new List<string>();
                        string drpOfferValues = String.Join(",", offerNames.ToArray());
                        if (String.IsNullOrEmpty(drpOfferValues))
                        {
                            drpOfferValues = "No offer found";
                        }
                        if (String.IsNullOrEmpty(azureoffer))
                        {

                            azureoffer = (offerNames.Count > 0) ? offerNames.FirstOrDefault() : "";
                        }
                        //Loading SKU's based on Offers
                        List<string> skuNames = !String.IsNullOrEmpty(azurelocation) && !String.IsNullOrEmpty(azurepublisher) && !String.IsNullOrEmpty(azureoffer) ? handler.getPublisherSkus(azurelocation, azurepublisher, azureoffer) : new List<string>();
                        string drpSkuValues = String.Join(",", skuNames.ToArray());
                        if (String.IsNullOrEmpty(drpSkuValues))
                        {
                            drpSkuValues = "No sku found";
                        }
                        if (String.IsNullOrEmpty(azureskus))
                        {

                            azureskus = (skuNames.Count > 0) ? skuNames.FirstOrDefault() : "";
                        }

                        //Loading Versions
                        List<string> versionNames = !String.IsNullOrEmpty(azurelocation) && !String.IsNullOrEmpty(azurepublisher) && !String.IsNullOrEmpty(azureoffer) && !String.IsNullOrEmpty(azureskus) ? handler.getPublisherSkusVersions(azurelocation, azurepublisher, azureoffer, azureskus) : new List<string>();
                        string drpVersionValues = String.Join(",", versionNames.ToArray());
                        if (String.IsNullOrEmpty(drpVersionValues))
                        {
                            drpVersionValues = "No version found";
                        }

                        //Loading Windows OSType
                        string drpAzureOSTypeValues = "Windows,Linux";

                        // The callbacks send only OS template fields. Credentials and location are
                        // not in the Fields lists, because each call reads them again from
                        // jsonServerConfigurations.
                        configMetaData.Controls.AddRange(new List<DynamicCtrlMeta>
                            {
                                //Adding Publisher
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure Publisher",
                                    SystemName = _azurepublisherFieldName,
                                    Type = "select",
                                    Value = drpPublisherValues,
                                    Default = azurepublisher,
                                    StepName = new ActionMetaData
                                    {
                                        StepName = "LoadPublisherDetails",
                                        Event = "onchange",
                                        Fields = new List<string>
                                        {
                                            _azurepublisherFieldName
                                        }
                                    }
                                },
                                //Adding Azure offer
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure Offer",
                                    SystemName = _azureofferFieldName,
                                    Type = "select",
                                    Value = drpOfferValues,
                                    Default = azureoffer,
                                    StepName = new ActionMetaData
                                    {
                                        StepName = "LoadOfferDetails",
                                        Event = "onchange",
                                        Fields = new List<string>
                                        {
                                            _azurepublisherFieldName, _azureofferFieldName
                                        }
                                    }
                                },
                                //Adding Azure skus
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure SKUs",
                                    SystemName = _azureskusFieldName,
                                    Type = "select",
                                    Value = drpSkuValues,
                                    Default = azureskus,
                                    StepName = new ActionMetaData
                                    {
                                        StepName = "LoadSkusDetails",
                                        Event = "onchange",
                                        Fields = new List<string>
                                        {
                                            _azurepublisherFieldName, _azureskusFieldName, _azureofferFieldName
                                        }
                                    }

                                },
                                //Adding Azure skus version
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure Version",
                                    SystemName = _azureversionFieldName,
                                    Type = "select",
                                    Value = drpVersionValues,       
                                    Default = azureversion
                                },
                                //Adding Azure skus type
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure OS Type",
                                    SystemName = _azureostypeFieldName,
                                    Type = "select",
                                    Value = drpAzureOSTypeValues,
                                    Default = azureostype
                                }
                            });

                        handler.dispose();
                        break;
                    }
                // Publisher changed. The offer is reset to the first offer of the new publisher
                // without regard to any stored offer. The SKU then follows that offer, and
                // versions follow that SKU.
                case "LoadPublisherDetails" :
                    {
                        configMetaData.IsLast = true;

                        AzureRmIaaSHandler handler = new AzureRmIaaSHandler();
                        handler.loginToAzure(username, userpassword, azuresubscriptionId);

                        //Loading Offers based on publisher
                        
                        List<string> offerNames = !String.IsNullOrEmpty(azurelocation) && !String.IsNullOrEmpty(azurepublisher) ? handler.getPublisherOfferings(azurelocation, azurepublisher) : new List<string>();
                        string drpOfferValues = String.Join(",", offerNames.ToArray());
                        if (String.IsNullOrEmpty(drpOfferValues))
                        {
                            drpOfferValues = "No offer found";
                        }
                        // Unconditional reset, unlike the first step. Example: a new publisher
                        // with offers [o1, o2] always lands on o1 even if o2 was stored, so the
                        // SKU list matches what the select shows.
                        azureoffer = (offerNames.Count > 0) ? offerNames.FirstOrDefault() : "";

                        //Loading SKU's based on Offers
                        List<string> skuNames = !String.IsNullOrEmpty(azurelocation) && !String.IsNullOrEmpty(azurepublisher) && !String.IsNullOrEmpty(azureoffer) ? handler.getPublisherSkus(azurelocation, azurepublisher, azureoffer) : new List<string>();
                        string drpSkuValues = String.Join(",", skuNames.ToArray());
                        if (String.IsNullOrEmpty(drpSkuValues))
                        {
                            drpSkuValues = "No sku found";
                        }
                        // The SKU is likewise forced to the first entry, so the version list below
                        // is for that SKU.
                        azureskus = (skuNames.Count > 0) ? skuNames.FirstOrDefault() : "";

                        //Loading Versions
                        List<string> versionNames = !String.IsNullOrEmpty(azurelocation) && !String.IsNullOrEmpty(azurepublisher) && !String.IsNullOrEmpty(azureoffer) && !String.IsNullOrEmpty(azureskus) ? handler.getPublisherSkusVersions(azurelocation, azurepublisher, azureoffer, azureskus) : new List<string>();
                        string drpVersionValues = String.Join(",", versionNames.ToArray());
                        if (String.IsNullOrEmpty(drpVersionValues))
                        {
                            drpVersionValues = "No version found";
                        }

                        //Loading Windows OSType
                        string drpAzureOSTypeValues = "Windows,Linux";

                        // The publisher select is not sent again here. The UI keeps the one it
                        // already shows and replaces the controls below it.
                        configMetaData.Controls.AddRange(new List<DynamicCtrlMeta>
                            {
                                //Adding Azure offer
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure Offer",
                                    SystemName = _azureofferFieldName,
                                    Type = "select",
                                    Value = drpOfferValues,
                                    Default = azureoffer,
                                    StepName = new ActionMetaData
                                    {
                                        StepName = "LoadOfferDetails",
                                        Event = "onchange",
                                        Fields = new List<string>
                                        {
                                            _azurepublisherFieldName, _azureofferFieldName
                                        }
                                    }
                                },
                                //Adding Azure skus
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure SKUs",
                                    SystemName = _azureskusFieldName,
                                    Type = "select",
                                    Value = drpSkuValues,
                                    Default = azureskus,
                                    StepName = new ActionMetaData
                                    {
                                        StepName = "LoadSkusDetails",
                                        Event = "onchange",
                                        Fields = new List<string>
                                        {
                                            _azurepublisherFieldName, _azureskusFieldName, _azureofferFieldName
                                        }
                                    }

                                },
                                //Adding Azure skus version
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure Version",
                                    SystemName = _azureversionFieldName,
                                    Type = "select",
                                    Value = drpVersionValues,       
                                    Default = azureversion
                                },
                                //Adding Azure skus type
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure OS Type",
                                    SystemName = _azureostypeFieldName,
                                    Type = "select",
                                    Value = drpAzureOSTypeValues,
                                    Default = azureostype
                                }
                            });

                        handler.dispose();
                        break;
                    }
                // Offer changed. The incoming publisher and offer are used as chosen, and the SKU
                // is reset to the first SKU of that offer.
                case "LoadOfferDetails":
                    {
                        configMetaData.IsLast = true;

                        AzureRmIaaSHandler handler = new AzureRmIaaSHandler();
                        handler.loginToAzure(username, userpassword, azuresubscriptionId);

                        //Loading SKU's based on Offers
                        List<string> skuNames = !String.IsNullOrEmpty(azurelocation) && !String.IsNullOrEmpty(azurepublisher) && !String.IsNullOrEmpty(azureoffer) ? handler.getPublisherSkus(azurelocation, azurepublisher, azureoffer) : new List<string>();
                        string drpSkuValues = String.Join(",", skuNames.ToArray());
                        if (String.IsNullOrEmpty(drpSkuValues))
                        {
                            drpSkuValues = "No sku found";
                        }
                        // With no SKUs the value becomes "". The version query below is then
                        // skipped and shows its placeholder.
                        azureskus = (skuNames.Count > 0) ? skuNames.FirstOrDefault() : "";

                        //Loading Versions
                        List<string> versionNames = !String.IsNullOrEmpty(azurelocation) && !String.IsNullOrEmpty(azurepublisher) && !String.IsNullOrEmpty(azureoffer) && !String.IsNullOrEmpty(azureskus) ? handler.getPublisherSkusVersions(azurelocation, azurepublisher, azureoffer, azureskus) : new List<string>();
                        string drpVersionValues = String.Join(",", versionNames.ToArray());
                        if (String.IsNullOrEmpty(drpVersionValues))
                        {
                            drpVersionValues = "No version found";
                        }

                        //Loading Windows OSType
                        string drpAzureOSTypeValues = "Windows,Linux";

                        configMetaData.Controls.AddRange(new List<DynamicCtrlMeta>
                            {
                                //Adding Azure skus
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure SKUs",
                                    SystemName = _azureskusFieldName,
                                    Type = "select",
                                    Value = drpSkuValues,
                                    Default = azureskus,
                                    StepName = new ActionMetaData
                                    {
                                        StepName = "LoadSkusDetails",
                                        Event = "onchange",
                                        Fields = new List<string>
                                        {
                                            _azurepublisherFieldName, _azureskusFieldName, _azureofferFieldName
                                        }
                                    }

                                },
                                //Adding Azure skus version
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure Version",
                                    SystemName = _azureversionFieldName,
                                    Type = "select",
                                    Value = drpVersionValues,       
                                    Default = azureversion
                                },
                                //Adding Azure skus type
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure OS Type",
                                    SystemName = _azureostypeFieldName,
                                    Type = "select",
                                    Value = drpAzureOSTypeValues,
                                    Default = azureostype
                                }
                            });

                        handler.dispose();
                        break;
                    }
                // SKU changed. Only versions are fetched, for the exact publisher, offer and SKU
                // sent by the callback, followed by the fixed OS type select.
                case "LoadSkusDetails":
                    {
                        configMetaData.IsLast = true;

                        AzureRmIaaSHandler handler = new AzureRmIaaSHandler();
                        handler.loginToAzure(username, userpassword, azuresubscriptionId);

                        //Loading Versions
                        List<string> versionNames = !String.IsNullOrEmpty(azurelocation) && !String.IsNullOrEmpty(azurepublisher) && !String.IsNullOrEmpty(azureoffer) && !String.IsNullOrEmpty(azureskus) ? handler.getPublisherSkusVersions(azurelocation, azurepublisher, azureoffer, azureskus) : new List<string>();
                        string drpVersionValues = String.Join(",", versionNames.ToArray());
                        if (String.IsNullOrEmpty(drpVersionValues))
                        {
                            drpVersionValues = "No version found";
                        }

                        //Loading Windows OSType
                        string drpAzureOSTypeValues = "Windows,Linux";

                        configMetaData.Controls.AddRange(new List<DynamicCtrlMeta>
                            {
                                //Adding Azure skus version
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure Version",
                                    SystemName = _azureversionFieldName,
                                    Type = "select",
                                    Value = drpVersionValues,       
                                    Default = azureversion
                                },
                                //Adding Azure skus type
                                new DynamicCtrlMeta
                                {
                                    DisplayName = "Azure OS Type",
                                    SystemName = _azureostypeFieldName,
                                    Type = "select",
                                    Value = drpAzureOSTypeValues,
                                    Default = azureostype
                                }
                            });

                        handler.dispose();
                        break;
                    }
            }
            // Every case ends with its own dispose. As in GetConfigurationMetaData, an exception
            // from the handler leaves this method without reaching that dispose.
            return JsonConvert.SerializeObject(configMetaData);
        }



        /// <summary>
        /// Action to delete the virtual machine
        /// </summary>
        /// <param name="jsonInput">
        /// username:string
        /// password:string
        /// </param>
        /// <param name="vmDeleteObject">
        /// MachineName:string
        /// </param>
        public string DeleteVirtualMachine(string jsonInput, string vmDeleteObject)
        {
            // On success errorCode stays "". Callers distinguish outcomes by returnValue, with
            // errorCode set only on the input-check paths.
            string errorCode = "";
            bool returnValue = false;
            string errorMessage = "";

            // The handler is created outside the try, so the dispose after the catch runs on every
            // path through the method.
            AzureRmIaaSHandler handler = new AzureRmIaaSHandler();

            try
            {
                // An empty machine object skips both parsing and login and reports the input error
                // code with returnValue false.
                if (!String.IsNullOrEmpty(vmDeleteObject))
                {
                    string azureusername, azureuserpassword, azuresubscriptionId, azurenetworkresourcegroup, azurevirtualnetworkname, azuresubnetname, azurelocation;
                    // False only when jsonInput is empty, parses to null, or makes deserialization
                    // or row reading throw. Settings that are simply missing still return true,
                    // with empty strings.
                    returnValue = GetConfigurationData(jsonInput, out azureusername, out azureuserpassword, out azuresubscriptionId,out azurenetworkresourcegroup,out azurevirtualnetworkname,
                    out azuresubnetname, out azurelocation);
                    if (returnValue)
                    {
                        // The machine object is read dynamically. MachineName is the only key
                        // used; other keys in the JSON are ignored.
                        dynamic objDeleteJson = JObject.Parse(vmDeleteObject);
                        string vmname = System.Convert.ToString(objDeleteJson.MachineName);

                        handler.loginToAzure(azureusername, azureuserpassword, azuresubscriptionId);
                        // The success flag is whatever removeVM reports. Exceptions from login or
                        // removal go to the catch, which keeps the message.
                        returnValue = handler.removeVM(vmname);

                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }
            }
            catch (Exception ex)
            {
                // errorCode is left as it was, normally "", so the exception text in errorMessage
                // is the only detail returned.
                returnValue = false;
                errorMessage = ex.Message;
            }
            handler.dispose();

            // The result shape is returnValue, errorCode and errorMessage. Start, Add and
            // GetVMStatus add one field of their own.
            var result = new
            {
                returnValue = returnValue,
                errorCode = errorCode,
                errorMessage = errorMessage
            };

            // Members that are null are left out of the JSON. The three members here are set to
            // non-null strings and a bool before this point.
            return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.None,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
        }
        

        /// <summary>
        /// Action to add the virutal machine
        /// </summary>
        /// <param name="jsonInput">
        /// username:string
        /// password:string
        /// </param>
        /// <param name="jsonVirtualMachine">
        /// MachineName:string
        /// HardDriveSize:string
        /// OstemplateJson:string
        /// </param>
        public string AddVirtualMachine(string jsonInput, string jsonVirtualMachine)
        {
            // The four values returned to the caller. vmIpAddress is filled only after the VM is
            // created, tagged and has reported an address.
            string errorCode = "";
            bool returnValue = false;
            string errorMessage = "";
            string vmIpAddress = "";

            // Holds the generated lower-case name built below. It is passed to createVM and
            // addTags, not used as an address.
            string azureipaddress = String.Empty;
            // A default DTO, so the variable is never null before deserialization replaces it.
            AddVirtualMachineAzureHookDto objVMDto = new AddVirtualMachineAzureHookDto();

            AzureRmIaaSHandler handler = new AzureRmIaaSHandler();


            try
            {
                // Without the VM JSON nothing is attempted, and the input error code is returned.
                if (!String.IsNullOrEmpty(jsonVirtualMachine))
                {
                    string azureusername, azureuserpassword, azuresubscriptionId, azurenetworkresourcegroup, azurevirtualnetworkname, azuresubnetname, azurelocation;
                    returnValue = GetConfigurationData(jsonInput, out azureusername, out azureuserpassword, out azuresubscriptionId,out azurenetworkresourcegroup,out azurevirtualnetworkname,
                    out azuresubnetname , out azurelocation);
                    if (returnValue)
                    {
                        // Supplies the machine name, size, instance type, admin credentials, owner
                        // and the nested OS template JSON.
                        objVMDto = JsonConvert.DeserializeObject<AddVirtualMachineAzureHookDto>(jsonVirtualMachine);

                        string azurepublisher, azureoffer, azureskus, azureversion, azureostype;
                        // The OS template choices arrive as a JSON string inside the VM JSON. It
                        // is parsed the same way as the connection settings, with its own key set.
                        returnValue = GetOSTempData(objVMDto.OstemplateJson, out azurepublisher, out azureoffer, out azureskus, out azureversion, out azureostype);
                        if (returnValue)
                        {
                            //Build a unique lower case name from random characters and the machine name.
                            azureipaddress = System.IO.Path.GetRandomFileName();
                            // Path.GetRandomFileName returns eight random characters, a dot and
                            // three more. Removing the dot leaves 11 characters, which the two
                            // substrings below rely on.
                            azureipaddress = azureipaddress.Replace(".", "");
                            string part1 = azureipaddress.Substring(0, 2);
                            // The start index is 11 - 9 = 2, so part2 is characters 2 to 4.
                            // Example: "ab3xk9qzp1t" gives part1 "ab", part2 "3xk", and machine
                            // "WebVM" yields "abwebvm3xk".
                            string part2 = azureipaddress.Substring(azureipaddress.Length - 9, 3);
                            // A null MachineName throws here. The outer catch then reports the
                            // exception message with returnValue false.
                            azureipaddress = part1 + objVMDto.MachineName.ToLower() + part2;

                            handler.loginToAzure(azureusername, azureuserpassword, azuresubscriptionId);

                            // Both availability checks are keyed by the machine name. Either one
                            // returning false ends the method with errorCode "00000000" before
                            // createVM is called.
                            if (handler.isResourceGroupAvailable(objVMDto.MachineName))
                            {
                                if (handler.isStorageAccountAvailable(objVMDto.MachineName))
                                {
                                    // The connection settings supply group, location, network and
                                    // subnet; the OS template supplies publisher, offer, SKU,
                                    // version and OS type. The VM JSON supplies the rest,
                                    // including the instance type.
                                    if (handler.createVM(objVMDto.MachineName, azurenetworkresourcegroup, azurelocation, azureipaddress, azurevirtualnetworkname, 
                                    azuresubnetname, objVMDto.VmIaasInstanceTypeRefId, azurepublisher, azureoffer, azureskus, azureversion, azureostype, objVMDto.AdminUserName, 
                                    objVMDto.AdminUserPassword))
                                    {
                                        //Getting VM current disk size
                                        int vmOsDiskSize = 0;
                                        // The disk size comes back as text. Null, empty and the
                                        // literal "NULL" in any case leave the size at 0, which
                                        // triggers the defaults below.
                                        string hdsize = handler.getVMOsDiskSize(objVMDto.MachineName);
                                        // this is a number of actual hard dist size in GB's.
                                        if (!(hdsize == null || hdsize.ToUpper().Equals("NULL") || hdsize == ""))
                                        {
                                            // A non-numeric size throws FormatException. That is
                                            // caught below after the VM already exists, and the
                                            // error message is returned. The requested
                                            // HardDriveSize parsed next behaves the same way.
                                            vmOsDiskSize = int.Parse(hdsize);
                                        }
                                        // this is how much the VM want to have in GB's
                                        int hardDriveSizeInt = int.Parse(objVMDto.HardDriveSize);

                                        // default OS disk size in GB's when the actual size could not be read.
                                        if (vmOsDiskSize == 0)
                                        {
                                            // The comparison ignores case, so "Windows" and
                                            // "windows" both get 127. Any other OS type, including
                                            // "Linux" and "", gets 30.
                                            if (azureostype.ToUpper().Equals("WINDOWS"))
                                            {
                                                vmOsDiskSize = 127;
                                            }
                                            else
                                            {
                                                vmOsDiskSize = 30;
                                            }
                                        }
                                        // The disk is grown only when the request is larger.
                                        // Example: Windows with an unreadable size uses 127; a
                                        // request of 200 stops, expands and starts the VM. A
                                        // request of 100 leaves the disk alone.
                                        if (hardDriveSizeInt > vmOsDiskSize)
                                        {
                                            // first stopping VM always
                                            handler.stopAzureVM(objVMDto.MachineName);
                                            // The original string is passed, not the parsed int,
                                            // so the handler receives the requested size exactly
                                            // as sent.
                                            if (handler.expandOSHardDisk(objVMDto.MachineName, objVMDto.HardDriveSize))
                                            {
                                                // again start the VM
                                                handler.startAzureVM(objVMDto.MachineName);
                                            }
                                            else
                                            {
                                                // When the expansion fails, the new VM is removed,
                                                // errorCode is set and returnValue is false, so
                                                // the tags and the IP polling loop below are skipped.
                                                handler.removeVM(objVMDto.MachineName);
                                                // This branch reports the same code as the other
                                                // creation-stage failures. The caller can tell them
                                                // apart only by errorMessage, which stays empty
                                                // here.
                                                errorCode = "00000000";
                                                returnValue = false;
                                            }
                                        }

                                        // False only after a failed expansion. Then the VM has
                                        // already been removed, so no tags are written and no
                                        // address is awaited.
                                        if (returnValue)
                                        {
                                            // Adding tags to the VM.
                                            handler.addTags(objVMDto.MachineName, azureipaddress, objVMDto.OwnerName);

                                            //Getting ip till we get it for the vm.
                                            do
                                            {
                                                // Polls every 3000 ms until getVMIPAddress returns a
                                                // non-empty string. The method does not return while
                                                // the address is still empty.
                                                System.Threading.Thread.Sleep(3000);
                                                vmIpAddress = handler.getVMIPAddress(objVMDto.MachineName, azurelocation);

                                            } while (String.IsNullOrEmpty(vmIpAddress));
                                        }
                                    }
                                    else
                                    {
                                        // createVM returned false: nothing further is attempted
                                        // and the generic creation code is returned.
                                        errorCode = "00000000";
                                        returnValue = false;
                                    }
                                }
                                else
                                {
                                    // The storage account check failed, so the VM is never
                                    // created.
                                    errorCode = "00000000";
                                    returnValue = false;
                                }
                            }
                            else
                            {
                                // The resource group check failed, before any storage or VM work.
                                errorCode = "00000000";
                                returnValue = false;
                            }
                        }
                        else
                        {
                            // GetOSTempData returned false, meaning the nested template JSON was
                            // empty, null or unreadable. That is treated as an input error.
                            errorCode = "91000010";
                            returnValue = false;
                        }
                    }
                    else
                    {
                        // GetConfigurationData returned false, so no login was attempted.
                        errorCode = "91000000";
                        returnValue = false;
                    }
                }
                else
                {
                    // Empty VM JSON: nothing was parsed or created.
                    errorCode = "91000010";
                    returnValue = false;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, login, creation or disk handling all land here. Any
                // Azure changes already made stay in place.
                returnValue = false;
                errorMessage = ex.Message;
            }

            // Disposed on every path, including failures inside the nested branches.
            handler.dispose();

            // vmIpAddress is "" unless the polling loop completed.
            var result = new
            {
                returnValue = returnValue,
                errorCode = errorCode,
                errorMessage = errorMessage,
                vmIpAddress = vmIpAddress
            };

            return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.None,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
        }

        /// <summary>
        /// Action to edit the virtual machine
        /// </summary>
        /// <param name="jsonInput">
        /// username:string
        /// password:string
        /// </param>
        /// <param name="vmEditObject">
        /// MachineName:string
        /// InstanceType:string
        /// </param>
        public string EditVirtualMachine(string jsonInput, string vmEditObject)
        {
            // Same pattern as the other actions. The request supplies InstanceType and
            // MachineName, and the result is the handler's resize outcome.
            string errorCode = "";
            bool returnValue = false;
            string errorMessage = "";

            AzureRmIaaSHandler handler = new AzureRmIaaSHandler();

            try
            {
                if (!String.IsNullOrEmpty(vmEditObject))
                {
                    string azureusername, azureuserpassword, azuresubscriptionId, azurenetworkresourcegroup, azurevirtualnetworkname, azuresubnetname, azurelocation;
                    returnValue = GetConfigurationData(jsonInput, out azureusername, out azureuserpassword, out azuresubscriptionId,out azurenetworkresourcegroup,out azurevirtualnetworkname,
                    out azuresubnetname , out azurelocation);
                    if (returnValue)
                    {
                        dynamic objEditJson = JObject.Parse(vmEditObject);
                        // InstanceType is handed to the handler unchanged, without any check
                        // against a list of sizes here.
                        string instancetype = System.Convert.ToString(objEditJson.InstanceType);
                        string vmname = System.Convert.ToString(objEditJson.MachineName);

                        handler.loginToAzure(azureusername, azureuserpassword, azuresubscriptionId);
                        // A false return from resizeAzureVM leaves errorCode "" and errorMessage
                        // "", so only returnValue shows the failure.
                        returnValue = handler.resizeAzureVM(vmname, instancetype);

                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }
            }
            catch (Exception ex)
            {
                returnValue = false;
                errorMessage = ex.Message;
            }
            handler.dispose();

            var result = new
            {
                returnValue = returnValue,
                errorCode = errorCode,
                errorMessage = errorMessage
            };

            return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.None,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
        }

        /// <summary>
        /// Function for expanding hard disk.
        /// </summary>
        /// <param name="jsonInput">
        ///  username:string
        ///  password:string
        /// </param>
        /// <param name="vmExpandObject">
        ///  MachineName:string
        ///  HardDriveSize:string
        /// </param>
        public string ExpandHardDisk(string jsonInput, string vmExpandObject)
        {
            // Grows the OS disk of an existing machine to the size given in the request.
            string errorCode = "";
            bool returnValue = false;
            string errorMessage = "";

            AzureRmIaaSHandler handler = new AzureRmIaaSHandler();

            try
            {
                if (!String.IsNullOrEmpty(vmExpandObject))
                {
                    string azureusername, azureuserpassword, azuresubscriptionId, azurenetworkresourcegroup, azurevirtualnetworkname, azuresubnetname, azurelocation;
                    returnValue = GetConfigurationData(jsonInput, out azureusername, out azureuserpassword, out azuresubscriptionId,out azurenetworkresourcegroup,out azurevirtualnetworkname,
                    out azuresubnetname , out azurelocation);
                    if (returnValue)
                    {
                        dynamic objEditJson = JObject.Parse(vmExpandObject);
                        string vmname = System.Convert.ToString(objEditJson.MachineName);
                        // Kept as a string and passed on unchanged. Unlike AddVirtualMachine,
                        // nothing here compares it with the current size or stops the VM first.
                        string harddrivesize = System.Convert.ToString(objEditJson.HardDriveSize);

                        handler.loginToAzure(azureusername, azureuserpassword, azuresubscriptionId);
                        // The outcome is whatever expandOSHardDisk reports. Any stop or start
                        // around the expansion is left to the handler.
                        returnValue = handler.expandOSHardDisk(vmname, harddrivesize);
                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }
            }
            catch (Exception ex)
            {
                returnValue = false;
                errorMessage = ex.Message;
            }
            handler.dispose();

            var result = new
            {
                returnValue = returnValue,
                errorCode = errorCode,
                errorMessage = errorMessage
            };

            return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.None,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
        }

        /// <summary>
        /// Not implemented for this provider: the call throws NotSupportedException instead of
        /// returning a JSON result. ApplySnapshot, DeleteSnapshot, CreateKeyPair and GetImageInfo
        /// below do the same.
        /// </summary>
        public string TakeSnapshot(string jsonInput, string vmSnapshotObject)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws like TakeSnapshot; callers must catch NotSupportedException.
        /// </summary>
        public string ApplySnapshot(string jsonInput, string vmSnapshotObject)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws NotSupportedException instead of returning a result.
        /// </summary>
        public string DeleteSnapshot(string jsonInput, string vmSnapshotObject)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Key pairs are not handled by this provider and the call throws.
        /// </summary>
        public string CreateKeyPair(string jsonInput, string keyPairObject)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Image information is not provided and the call throws.
        /// </summary>
        public string GetImageInfo(string jsonInput, string imageObject)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Action to start the virtual machine
        /// </summary>
        /// <param name="jsonInput">
        /// username:string
        /// password:string
        /// </param>
        /// <param name="machineObject">
        /// MachineName:string
        /// </param>
        public string StartVirtualMachine(string jsonInput, string machineObject)
        {
            string errorCode = "";
            string errorMessage = "";
            bool returnValue = false;
            // Receives the address polled after a successful start. It stays empty when the start
            // fails or throws.
            string azureipaddress = string.Empty;

            AzureRmIaaSHandler handler = new AzureRmIaaSHandler();

            try
            {
                if (!String.IsNullOrEmpty(machineObject))
                {
                    string azureusername, azureuserpassword, azuresubscriptionId, azurenetworkresourcegroup, azurevirtualnetworkname, azuresubnetname, azurelocation;
                    returnValue = GetConfigurationData(jsonInput, out azureusername, out azureuserpassword, out azuresubscriptionId,out azurenetworkresourcegroup,out azurevirtualnetworkname,
                    out azuresubnetname , out azurelocation);
                    if (returnValue)
                    {
                        dynamic objEditJson = JObject.Parse(machineObject);
                        string vmname = System.Convert.ToString(objEditJson.MachineName);

                        handler.loginToAzure(azureusername, azureuserpassword, azuresubscriptionId);
                        // The location from the connection settings is needed later by
                        // getVMIPAddress, which is why it is read even though the start itself
                        // uses only the name.
                        returnValue = handler.startAzureVM(vmname);
                        if (returnValue)
                        {
                            do
                            {
                                // Waits 3000 ms before each query and loops until the handler
                                // returns a non-empty address, so the method returns only once one
                                // is known.
                                System.Threading.Thread.Sleep(3000);
                                azureipaddress = handler.getVMIPAddress(vmname, azurelocation);

                            } while (String.IsNullOrEmpty(azureipaddress));
                        }
                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }
            }
            catch (Exception ex)
            {
                returnValue = false;
                errorMessage = ex.Message;
            }
            handler.dispose();

            // vmIpAddress is serialized first. Its value is "" on every path except a completed
            // start.
            var result = new
            {
                vmIpAddress = azureipaddress,
                returnValue = returnValue,
                errorCode = errorCode,
                errorMessage = errorMessage
            };

            return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.None,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
        }

        /// <summary>
        /// Action to stop the virtual machine
        /// </summary>
        /// <param name="jsonInput">
        /// username:string
        /// password:string
        /// </param>
        /// <param name="machineObject">
        /// MachineName:string
        /// </param>
        public string StopVirtualMachine(string jsonInput, string machineObject)
        {
            string errorCode = "";
            string errorMessage = "";
            bool returnValue = false;

            AzureRmIaaSHandler handler = new AzureRmIaaSHandler();

            try
            {
                // An empty machine object skips login and returns the input error code.
                if (!String.IsNullOrEmpty(machineObject))
                {
                    string azureusername, azureuserpassword, azuresubscriptionId, azurenetworkresourcegroup, azurevirtualnetworkname, azuresubnetname, azurelocation;
                    returnValue = GetConfigurationData(jsonInput, out azureusername, out azureuserpassword, out azuresubscriptionId,out azurenetworkresourcegroup,out azurevirtualnetworkname,
                    out azuresubnetname , out azurelocation);
                    if (returnValue)
                    {
                        dynamic objEditJson = JObject.Parse(machineObject);
                        string vmname = System.Convert.ToString(objEditJson.MachineName);

                        handler.loginToAzure(azureusername, azureuserpassword, azuresubscriptionId);
                        // Only the handler's stop result is returned; the machine's state is not
                        // read back.
                        returnValue = handler.stopAzureVM(vmname);

                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }
            }
            catch (Exception ex)
            {
                returnValue = false;
                errorMessage = ex.Message;
            }
            handler.dispose();

            var result = new
            {
                returnValue = returnValue,
                errorCode = errorCode,
                errorMessage = errorMessage
            };

            return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.None,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
        }

        /// <summary>
        /// Action to reboot the virtual machine
        /// </summary>
        /// <param name="jsonInput">
        /// username:string
        /// password:string
        /// </param>
        /// <param name="machineObject">
        /// MachineName:string
        /// </param>
        public string RebootVirtualMachine(string jsonInput, string machineObject)
        {
            string errorCode = "";
            string errorMessage = "";
            bool returnValue = false;

            AzureRmIaaSHandler handler = new AzureRmIaaSHandler();

            try
            {
                if (!String.IsNullOrEmpty(machineObject))
                {
                    string azureusername, azureuserpassword, azuresubscriptionId, azurenetworkresourcegroup, azurevirtualnetworkname, azuresubnetname, azurelocation;
                    returnValue = GetConfigurationData(jsonInput, out azureusername, out azureuserpassword, out azuresubscriptionId,out azurenetworkresourcegroup,out azurevirtualnetworkname,
                    out azuresubnetname , out azurelocation);
                    if (returnValue)
                    {
                        dynamic objEditJson = JObject.Parse(machineObject);
                        string vmname = System.Convert.ToString(objEditJson.MachineName);

                        handler.loginToAzure(azureusername, azureuserpassword, azuresubscriptionId);
                        // The restart outcome comes straight from restartAzureVM; no address is
                        // polled, unlike StartVirtualMachine.
                        returnValue = handler.restartAzureVM(vmname);

                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }
            }
            catch (Exception ex)
            {
                returnValue = false;
                errorMessage = ex.Message;
            }
            handler.dispose();

            var result = new
            {
                returnValue = returnValue,
                errorCode = errorCode,
                errorMessage = errorMessage
            };

            return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.None,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
        }
        /// <summary>
        /// Not implemented for this provider; the call throws NotSupportedException.
        /// </summary>
        public string GetWindwosAdministratorPassword(string jsonInput, string machineObject)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Reads the machine's current status text through the handler and returns it in a status
        /// member next to the usual result fields.
        /// </summary>
        public string GetVMStatus(string jsonInput, string machineObject)
        {
            string errorCode = "";
            string errorMessage = "";
            bool returnValue = false;
            string status = "";

            AzureRmIaaSHandler handler = new AzureRmIaaSHandler();

            try
            {
                if (!String.IsNullOrEmpty(machineObject))
                {
                    string azureusername, azureuserpassword, azuresubscriptionId, azurenetworkresourcegroup, azurevirtualnetworkname, azuresubnetname, azurelocation;
                    returnValue = GetConfigurationData(jsonInput, out azureusername, out azureuserpassword, out azuresubscriptionId, out azurenetworkresourcegroup, out azurevirtualnetworkname,
                    out azuresubnetname, out azurelocation);
                    if (returnValue)
                    {
                        dynamic objEditJson = JObject.Parse(machineObject);
                        string vmname = System.Convert.ToString(objEditJson.MachineName);
                        
                        handler.loginToAzure(azureusername, azureuserpassword, azuresubscriptionId);
                        status = handler.getVMStatus(vmname);
                        // Success means only that getVMStatus returned without throwing. The
                        // status text itself is not inspected, and an empty status still gives
                        // returnValue true.
                        returnValue = true;
                    }
                    else
                    {
                        errorCode = "91000000";
                    }
                }
                else
                {
                    errorCode = "91000010";
                }
            }
            catch (Exception ex)
            {
                returnValue = false;
                errorMessage = ex.Message;
            }
            handler.dispose();

            // status is "" on every failure path, because it is assigned only after a successful
            // login.
            var result = new
            {
                returnValue = returnValue,
                errorCode = errorCode,
                errorMessage = errorMessage,
                status = status
            };

            return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.None,
                        new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
        }

        /// <summary>
        /// Looks up one row by exact, case-sensitive SystemName. With duplicate keys the first row
        /// wins. A null list or a missing key gives "", while a matching row's Value is returned as
        /// is.
        /// </summary>
        private string GetDataValue(IEnumerable<IaasKeyValuePair> actionParams, string keyName)
        {
            if (actionParams != null)
            {
                IaasKeyValuePair obj = actionParams.FirstOrDefault(i => i.SystemName == keyName);
                if (obj != null)
                {
                    return obj.Value;
                }
            }
            return "";
        }

        /// <summary>
        /// Get all the required input information
        /// </summary>
        private bool GetConfigurationData(string jsonInput, out string azureusername, out string azureuserpassword, out string azuresubscriptionId,
                                        out string azurenetworkresourcegroup, out string azurevirtualnetworkname, out string azuresubnetname, out string azurelocation)
        {
            // Stays false unless the JSON parses to a non-null object whose Data can be walked.
            bool returnValue = false;
            //Get the values from the Input keys
            azureusername = azureuserpassword = azuresubscriptionId = azurenetworkresourcegroup = azurevirtualnetworkname = azuresubnetname = azurelocation = "";

            // The catch turns both JSON errors and a null Data list, which makes the foreach
            // throw, into a plain false result.
            try
            {
                if (!String.IsNullOrEmpty(jsonInput))
                {
                    IaasConfigs paramIn = JsonConvert.DeserializeObject<IaasConfigs>(jsonInput);
                    if (paramIn != null)
                    {
                        // Each row overwrites the matching output. With duplicate keys the last
                        // row wins here, unlike GetDataValue, which takes the first.
                        foreach (var row in paramIn.Data)
                        {
                            switch (row.SystemName)
                            {
                                case _azureusernameFieldName:
                                    azureusername = row.Value;
                                    break;
                                case _azureuserpasswordFieldName:
                                    azureuserpassword = row.Value;
                                    break;
                                case _azuresubscriptionIdFieldName:
                                    azuresubscriptionId = row.Value;
                                    break;
                                case _azurenetworkresourcegroupFieldName:
                                    azurenetworkresourcegroup = row.Value;
                                    break;
                                case _azurevirtualnetworknameFieldName:
                                    azurevirtualnetworkname = row.Value;
                                    break;
                                case _azuresubnetnameFieldName:
                                    azuresubnetname = row.Value;
                                    break;
                                case _azurelocationFieldName:
                                    azurelocation = row.Value;
                                    break;
                            }
                        }
                        // True even when none of the keys were present. The caller then logs in
                        // with empty strings, since only the false case is treated as an error.
                        returnValue = true;
                    }
                }
            }
            catch (Exception)
            {
                // Any outputs assigned before the exception keep their values. Callers ignore them
                // because the result is false.
                returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// Same parsing scheme as GetConfigurationData, applied to the OS template key set. It
        /// returns false for empty, null or unreadable JSON and true otherwise.
        /// </summary>
        private bool GetOSTempData(string iaasConfigJson, out string azurepublisher, out string azureoffer, out string azureskus, out string azureversion, out string azureostype)
        {
            bool returnValue = false;
            azurepublisher = azureoffer = azureskus = azureversion = azureostype = "";

            try
            {
                if (!String.IsNullOrEmpty(iaasConfigJson))
                {
                    IaasConfigs paramIn = JsonConvert.DeserializeObject<IaasConfigs>(iaasConfigJson);
                    if (paramIn != null)
                    {
                        // Later duplicates overwrite earlier ones. Keys outside the five template
                        // names are ignored.
                        foreach (var row in paramIn.Data)
                        {
                            switch (row.SystemName)
                            {
                                case _azurepublisherFieldName:
                                    azurepublisher = row.Value;
                                    break;
                                case _azureofferFieldName:
                                    azureoffer = row.Value;
                                    break;
                                case _azureskusFieldName:
                                    azureskus = row.Value;
                                    break;
                                case _azureversionFieldName:
                                    azureversion = row.Value;
                                    break;
                                case _azureostypeFieldName:
                                    azureostype = row.Value;
                                    break;
                            }
                        }
                        // Missing template keys leave "" values. Those empty strings are then
                        // passed to createVM unchanged.
                        returnValue = true;
                    }
                }
            }
            catch (Exception)
            {
                returnValue = false;
            }
            return returnValue;
        }

        private string GetAzureRegions()
        {
            // A fixed list of 34 display names in a set order. The UI shows them in this order,
            // and the chosen one is later passed on as the location.
            List<String> listAzureRegion = new List<string>();
            listAzureRegion.Add("Central US");
            listAzureRegion.Add("East US");
            listAzureRegion.Add("East US 2");
            listAzureRegion.Add("US Gov Iowa");
            listAzureRegion.Add("US Gov Virginia");
            listAzureRegion.Add("North Central US");
            listAzureRegion.Add("South Central US");
            listAzureRegion.Add("West US");
            listAzureRegion.Add("West US 2");
            listAzureRegion.Add("West Central US");
            listAzureRegion.Add("North Europe");
            listAzureRegion.Add("West Europe");
            listAzureRegion.Add("East Asia");
            listAzureRegion.Add("Southeast Asia");
            listAzureRegion.Add("Japan East");
            listAzureRegion.Add("Japan West");
            listAzureRegion.Add("Brazil South");
            listAzureRegion.Add("Australia East");
            listAzureRegion.Add("Australia Southeast");
            listAzureRegion.Add("Central India");
            listAzureRegion.Add("South India");
            listAzureRegion.Add("West India");
            listAzureRegion.Add("China East");
            listAzureRegion.Add("China North");
            listAzureRegion.Add("Canada Central");
            listAzureRegion.Add("Canada East");
            listAzureRegion.Add("US DoD East");
            listAzureRegion.Add("US DoD West");
            listAzureRegion.Add("Germany Central");
            listAzureRegion.Add("Germany Northeast");
            listAzureRegion.Add("United Kingdom South");
            listAzureRegion.Add("United Kingdom West");
            listAzureRegion.Add("Korea Central");
            listAzureRegion.Add("Korea South");

            // Joined with commas to match the option format that every select control here uses.
            return String.Join(",", listAzureRegion.ToArray());
        }

        /// <summary>
        /// Bucket files are not supported by this provider; the call throws instead of setting its
        /// out values.
        /// </summary>
        public bool IsIaaSBucketFileExist(string jsonInput, out string modificationTime, out string filesize)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws NotSupportedException; errorCode is never assigned.
        /// </summary>
        public bool FetchIaaSBucketFile(string jsonInput, out string errorCode)
        {
            throw new NotSupportedException();
        }
    }
}
