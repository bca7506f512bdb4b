/*
 * Runs script text on a runspace the caller supplies and returns its output objects, or null once
 * the error stream holds any record. Both overloads follow the same steps, but only the first
 * reports success and the error text through out parameters. Each call creates and disposes its
 * own PowerShell instance and never opens or closes the runspace.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Security;
using System.Management.Automation.Runspaces;

namespace HookVirtualizationAmazon.Azure
{
    class Utils
    {
        public static Collection<PSObject> runPowerShellCommand(System.Management.Automation.Runspaces.Runspace runspace, string psCommand, out bool result, out string errorMessage)
        {

            using (PowerShell ps = PowerShell.Create())
            {
                ps.Runspace = runspace;

                ps.AddScript(psCommand);

                Collection<PSObject> psOutput = ps.Invoke();

                // Failure is judged only by the error stream, so any output gathered before an
                // error is dropped and null is returned.
                if (ps.Streams.Error.Count > 0)
                {
                    // Only the first error record is kept when several were written.
                    errorMessage = ps.Streams.Error[0].ToString();
                    Console.WriteLine("error=" + errorMessage);
                    ps.Dispose();
                    result = false;
                    return null;
                }
                else
                {
                    errorMessage = "";
                    result = true;
                    ps.Dispose();
                    return psOutput;
                }
            
            }

        }

        /// <summary>
        /// Callers can detect failure only by the null result, since an empty collection still
        /// means success.
        /// </summary>
        public static Collection<PSObject> runPowerShellCommand(System.Management.Automation.Runspaces.Runspace runspace, string psCommand)
        {

            using (PowerShell ps = PowerShell.Create())
            {
                ps.Runspace = runspace;

                ps.AddScript(psCommand);

                Collection<PSObject> psOutput = ps.Invoke();

                if (ps.Streams.Error.Count > 0)
                {
                    string errorMessage = ps.Streams.Error[0].ToString();
                    Console.WriteLine("error=" + errorMessage);
                    ps.Dispose();
                    return null;
                }
                else
                {
                    ps.Dispose();
                    return psOutput;
                }

            }

        }


    }
}
