using System.Diagnostics;

namespace Tests
{
    // Runs the host program from example/ as users do, in a fresh working folder, so that no
    // test process holds a plugin hooked.
    static class Host
    {
        // Returns what the host printed and the settings file it left; writes the file first
        // when settings are given.
        public static (string output, string settings) Run(string plugin, string events, string settings = "")
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            string file = Path.Combine(folder, "BepInEx", "config", "com.obravan.fallenfriends.cfg");
            if (settings != "")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllText(file, "[Settings]\n" + settings + "\n");
            }
            ProcessStartInfo start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Host.dll"), Path.Combine(AppContext.BaseDirectory, plugin)])
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using Process host = Process.Start(start)!;
            host.StandardInput.Write(events);
            host.StandardInput.Close();
            string output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            string written = File.ReadAllText(file);
            Directory.Delete(folder, true);
            return (output, written);
        }

        // The lines that each status printed for the masters of that name, in order.
        public static string[] Status(string output, string name)
        {
            return output.Split('\n').Select(line => line.Trim()).Where(line => line.StartsWith(name + ": ")).ToArray();
        }
    }
}
