// Part of the renderer stand-ins (vantage.exe, d5.exe). Mono names a process after the file
// that runs it (/proc/<pid>/exe), which for `mono vantage.exe` is the Mono runtime itself. So
// that the program finds a stand-in by its process name, as it finds the real renderer, the
// stand-in starts itself again under a copy of the runtime named after it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

static class RendererProcessName
{
    [DllImport("libc", SetLastError = true)]
    static extern int readlink(string path, byte[] buffer, int size);

    [DllImport("libc", SetLastError = true)]
    static extern int execv(string path, string[] argv);

    internal static void Become(string name, string[] args)
    {
        var buffer = new byte[4096];
        int length = readlink("/proc/self/exe", buffer, buffer.Length);
        string runtime = length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null;
        if (runtime == null || Path.GetFileName(runtime) == name)
            return;
        string assembly = Assembly.GetEntryAssembly().Location;
        string host = Path.Combine(Path.GetDirectoryName(assembly), "runtime-" + name, name);
        if (!File.Exists(host))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(host));
            string copy = host + "." + Guid.NewGuid().ToString("N");
            File.Copy(runtime, copy);
            try { File.Move(copy, host); }
            catch (IOException) { File.Delete(copy); }
        }
        execv(host, new[] { host, assembly }.Concat(args).Concat(new string[] { null }).ToArray());
        Console.Error.WriteLine(name + ": could not start under its own name; running as the Mono runtime.");
    }
}
