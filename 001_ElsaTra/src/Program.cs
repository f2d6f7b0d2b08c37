/*
 * Installs an MSI package whose path is read from the app's local settings, waits for msiexec to
 * finish, prints its exit code and pauses for Enter; on an exception it prints the message and
 * pauses instead.
 */
using System;
using System.Diagnostics;


namespace ElsaTra
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {

					string g_executePackageFullName = Windows.Storage.ApplicationData.Current.LocalSettings.Values["execPath"] as string;



					Process MSIEXEC = new Process();
					MSIEXEC.StartInfo.FileName = "msiexec";
					MSIEXEC.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(g_executePackageFullName);
					// The relative log.txt is written to the working directory, which is set to
					// the package's own folder.
					MSIEXEC.StartInfo.Arguments = " /i \"" + g_executePackageFullName + "\" /log log.txt";
					MSIEXEC.Start();
					MSIEXEC.WaitForExit();
					int exitCode = MSIEXEC.ExitCode;
					Console.WriteLine("Execute end with Exit Code:" + exitCode);
					MSIEXEC.Close();

					Console.ReadLine();


            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.ReadLine();
            }
        }
    }
}
