/*
 * Entry point that hands one LaserficheIntegrationService instance to the Windows service runtime.
 * Any exception that escapes startup is written to the event log instead of propagating.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace Dortara.LegislativeManagement.LaserficheIntegration
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            try
            {
                // ServiceBase.Run blocks until every service in the array has stopped.
                ServiceBase.Run(new ServiceBase[]
                {
                    new LaserficheIntegrationService()
                });
            }
            catch (Exception e)
            {
                // The catch block is the last step, so after logging, Main returns and the process
                // exits without an unhandled-exception crash.
                EventLog.WriteEntry("Application", e.ToString(), EventLogEntryType.Error);
            }
        }
    }
}
