using System;
using System.Collections;
using System.Configuration.Install;
using Setup.InstallActions;

namespace RunInstaller
{
    // Does the installer host's part: runs UpdateConfig with parameters such as URL=...
    public static class Program
    {
        public static int Main(string[] args)
        {
            UpdateConfig installer = new UpdateConfig();
            // Parses args such as URL=... into Context.Parameters; the null log path means no
            // install log file is written.
            installer.Context = new InstallContext(null, args);
            // The same state passes to both Install and Commit.
            Hashtable state = new Hashtable();

            try
            {
                // Install, then Commit as the setup does
                installer.Install(state);
                installer.Commit(state);
            }
            catch (InstallException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            return 0;
        }
    }
}
