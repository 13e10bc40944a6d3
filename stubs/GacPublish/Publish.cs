// Stand-in for the GAC half of System.EnterpriseServices.Internal.Publish: Mono's own Publish throws
// NotImplementedException, so GacAssemblyDeploy builds against this one, which hands on to Mono's
// gacutil. A failure throws with gacutil's message.
using System.Diagnostics;
using System.Reflection;

namespace System.EnterpriseServices.Internal
{
    public class Publish
    {
        public void GacInstall(string AssemblyPath)
        {
            Gacutil("-i \"" + AssemblyPath + "\"");
        }

        /// <summary>gacutil removes by name, so the full name is read from the assembly at the path.</summary>
        public void GacRemove(string AssemblyPath)
        {
            Gacutil("-u \"" + AssemblyName.GetAssemblyName(AssemblyPath).FullName + "\"");
        }

        private static void Gacutil(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("gacutil", arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (Process gacutil = Process.Start(start))
            {
                string output = gacutil.StandardOutput.ReadToEnd() + gacutil.StandardError.ReadToEnd();
                gacutil.WaitForExit();
                if (gacutil.ExitCode != 0)
                {
                    throw new InvalidOperationException(output.Trim());
                }
            }
        }
    }
}
