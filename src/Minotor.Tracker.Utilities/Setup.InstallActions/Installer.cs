/*
 * During the installer's Commit step, this code finds the application config file next to the
 * running assembly and reads it as raw text. It takes the URL parameter from the install context,
 * points it at Import.asmx and checks that the service answers. Only after that check passes does
 * it replace the "#URL#" placeholder and write the file back, so a failed check leaves the config
 * unchanged. It then deletes a per-user local application data folder of extracted templates. Each
 * failure is reported to the user as an InstallException.
 */
using System;
using System.Collections;
using System.IO;
using System.Configuration.Install;
using System.ComponentModel;
using System.Net;
using System.Reflection;

namespace Setup.InstallActions
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling find and run this class as a custom action for the
    /// assembly.
    /// </summary>
    [RunInstaller(true)]
    public class UpdateConfig : System.Configuration.Install.Installer
    {
        /// <summary>
        /// This container is created in InitializeComponent and disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        public UpdateConfig()
		{
            InitializeComponent();
		}

        public override void Commit(IDictionary savedState)
        {
            // The base Commit runs first, so commit handling for any nested installers finishes
            // before the config is edited.
            base.Commit(savedState);

            // Find install location based on executing assembly path
            string installLocation = Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location);
            // GetDirectoryName returns null for a root path or a null path.
            if (installLocation == null)
            {
                throw new InstallException("Installation aborted, " +
                    "could not find installed path.");
            }

            // Build configuration file path
            string configLocation = Path.Combine(installLocation, 
                "Minotor.Tracker.Import.UI.exe.config");
            if (!File.Exists(configLocation))
            {
                throw new InstallException("Installation aborted, could not " +
                    "find configuration file.");
            }

            // Read configuration file
            StreamReader sr = new StreamReader(configLocation);
            // The file is handled as plain text, so the placeholder replacement below does not
            // depend on the XML structure.
            string configXml = sr.ReadToEnd();
            sr.Close();

            // Check it read ok
            if (string.IsNullOrEmpty(configXml))
            {
                throw new InstallException("Installation aborted, cannot read " +
                    "configuration file.");
            }

            // Get service url
            string url = Context.Parameters["URL"].Trim();

            // Check we have a url
            if (string.IsNullOrEmpty(url))
            {
                // Input made only of whitespace becomes empty after Trim and is rejected here.
                throw new InstallException("Installation aborted, Tracker " +
                    "service URL invalid.");
            }

            // Ensure a trailing slash...
			if (!url.EndsWith("/"))
				url+="/";
            // ...and add import service
            url = url + "Import.asmx";

            // Attempt to connect to service
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
            request.Credentials = CredentialCache.DefaultCredentials;

            try
            {
                // Only whether GetResponse throws matters here. HTTP error statuses raise a
                // WebException, so they also count as a failed connection.
                request.GetResponse();
            }
            catch (Exception)
            {
                throw new InstallException("Installation aborted, " +
                    "cannot connect to Tracker service, please ensure the " +
                    "service is running and that you entered the correct URL.  " +
                    "Please note that you can only use this utility with Minotor " +
                    "Tracker 4.3.11 or later.");
            }

            // Update config and write back out
            configXml = configXml.Replace("#URL#", url);
            // Passing false overwrites the file, and Replace has already substituted every
            // occurrence of the placeholder.
            StreamWriter sw = new StreamWriter(configLocation, false);
            sw.Write(configXml);
            sw.Flush();
            sw.Close();

            // Remove old extracted templates
            string extractRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Minotor\Tracker");

            if (Directory.Exists(extractRoot))
            {
                try
                {
                    // The recursive delete removes the folder and everything in it. This runs
                    // after the config has been written, so a failure here still leaves the new
                    // URL in place.
                    Directory.Delete(extractRoot, true);
                }
                catch (Exception)
                {
                    throw new InstallException("Installation aborted, could not delete old template files, " +
                        "please manually delete the folder '" + extractRoot + "' and try again.");
                }
            }
        }
    }
}
