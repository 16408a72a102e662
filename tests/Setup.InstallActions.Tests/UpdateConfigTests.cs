/*
 * Tests UpdateConfig by driving Install and Commit with a URL parameter. The success test writes a
 * config file holding only the placeholder and an extract folder with a templates subfolder, and
 * serves one request on a local port. It then expects the file to hold the service URL and the
 * folder to be gone. The failure test breaks one precondition at a time and checks each
 * InstallException message.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Setup.InstallActions;
using Xunit;

namespace Setup.InstallActions.Tests
{
    public class UpdateConfigTests
    {
        /// <summary>
        /// Config file beside the assembly that holds UpdateConfig, written or deleted by both
        /// tests.
        /// </summary>
        private static readonly string ConfigLocation = Path.Combine(
            Path.GetDirectoryName(typeof(UpdateConfig).Assembly.Location),
            "Minotor.Tracker.Import.UI.exe.config");

        // Runs Install then Commit as the installer host does
        private static void Run(string url)
        {
            UpdateConfig installer = new UpdateConfig();
            installer.Context = new InstallContext(null, new[] { "URL=" + url });
            Hashtable state = new Hashtable();
            installer.Install(state);
            installer.Commit(state);
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick an unused port; stopping the probe releases it for the
            // later listener or for an address where nothing listens.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void CommitPointsConfigAtServiceAndRemovesTemplates()
        {
            // Tracker service answering only at /tracker/Import.asmx
            int port = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Serves a single request, 200 only for the exact path and 404 otherwise, then the
            // task ends.
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                context.Response.StatusCode =
                    context.Request.Url.AbsolutePath == "/tracker/Import.asmx" ? 200 : 404;
                context.Response.Close();
            });

            File.WriteAllText(ConfigLocation, "#URL#");
            string extractRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Minotor\Tracker");
            // The templates subfolder gives Commit something to remove; the assert at the end
            // expects the whole extract root gone.
            Directory.CreateDirectory(Path.Combine(extractRoot, "templates"));

            try
            {
                Run("http://127.0.0.1:" + port + "/tracker");
            }
            finally
            {
                // Closing in finally frees the port even when Run throws.
                listener.Close();
            }

            Assert.Equal("http://127.0.0.1:" + port + "/tracker/Import.asmx",
                File.ReadAllText(ConfigLocation));
            Assert.False(Directory.Exists(extractRoot));
        }

        [Fact]
        public void CommitAbortsOnEachFailure()
        {
            // No config file
            File.Delete(ConfigLocation);
            // Each case fixes the earlier failure first, so only the named check can fail.
            Assert.Contains("could not find configuration file",
                Assert.Throws<InstallException>(() => Run("http://127.0.0.1/")).Message);

            // Empty config file
            File.WriteAllText(ConfigLocation, "");
            Assert.Contains("cannot read configuration file",
                Assert.Throws<InstallException>(() => Run("http://127.0.0.1/")).Message);

            // Blank URL
            File.WriteAllText(ConfigLocation, "#URL#");
            Assert.Contains("service URL invalid",
                Assert.Throws<InstallException>(() => Run(" ")).Message);

            // Nothing answers at the URL
            Assert.Contains("cannot connect to Tracker service",
                Assert.Throws<InstallException>(() => Run("http://127.0.0.1:" + FreePort())).Message);
        }
    }
}
