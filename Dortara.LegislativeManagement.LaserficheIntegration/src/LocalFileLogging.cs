/*
 * Appends diagnostic text to Logs.txt under temp\LaserficheLogs in the application's base
 * directory, but only when the LogDataLocally setting is true. Any write failure is reported
 * through Telemetry.TrackEvent instead of being thrown.
 */
using System.Configuration;
using System.IO;
using System;

namespace Dortara.LegislativeManagement.LaserficheIntegration
{
    public class LocalFileLogging {

        private readonly bool logDataLocally;
        private readonly string _baseUrl;

        public LocalFileLogging() {
            // A missing setting converts to false; any value other than true or false makes the
            // constructor throw.
            logDataLocally = Convert.ToBoolean(ConfigurationManager.AppSettings["LogDataLocally"]);
            // Used only as the Environment property of the failure event.
            _baseUrl = ConfigurationManager.AppSettings["Api"];

        }

        /// <summary>
        /// spaces is the number of single-space lines written before text; zero or a negative count
        /// writes none.
        /// </summary>
        public void LogDataLocally(string text, int spaces = 0) {
            if (logDataLocally) {
                try
                {
                    var fileLocation = AppDomain.CurrentDomain.BaseDirectory + "\\temp\\LaserficheLogs\\Logs.txt";
                    if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\temp\\LaserficheLogs"))
                    {
                        Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\temp\\LaserficheLogs");
                    }
                    // Append mode creates the file if it is missing and adds to its end; the
                    // writer is disposed on each call, so every call opens and closes the file.
                    using (var txtFile = new StreamWriter(fileLocation, true))
                    {
                        for (var i = 0; i < spaces; i++)
                        {
                            txtFile.WriteLine(" ");
                        }

                        txtFile.WriteLine(text);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as a locked file or missing permission, is reported with
                    // the attempted folder and the Api setting, and the text itself is lost.
                    var properties = new System.Collections.Generic.Dictionary<string, string> {
                                    { "Action", "Log Data Locally" },
                                    { "Environment",  _baseUrl},
                                    { "ErrorMessage", ex.Message},
                                    { "ErrorDetails", ex.StackTrace},
                                    { "Message", "Unable to log data locally to the following location " + AppDomain.CurrentDomain.BaseDirectory + "\\temp\\LaserficheLogs\\" }
                                };

                    Telemetry.TrackEvent("LaserficheIntegration",  properties, null);
                }
            }
        }

    }
}
