// Stand-in for the Windows parts that Mono lacks on this machine: the remote registry service
// (RegistryKey.OpenRemoteBaseKey), the account's security identifier (WindowsIdentity.User),
// drive letters ("c:\" names the root of the file system), and the service manager's extra time for a
// pending stop (ServiceBase.RequestAdditionalTime). Install() patches them into the running
// Mono with Harmony. As a program, "WindowsStandIn.exe <program.exe> [args]" installs them, then runs
// the program's Main in the same process and exits with its code.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using HarmonyLib;
using Microsoft.Win32;

public static class WindowsStandIn
{
    static bool installed;

    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: WindowsStandIn.exe <program.exe> [args]");
            return 2;
        }
        Install();
        string[] programArgs = new string[args.Length - 1];
        Array.Copy(args, 1, programArgs, 0, programArgs.Length);
        return AppDomain.CurrentDomain.ExecuteAssembly(args[0], programArgs);
    }

    /// <summary>Installs the stand-ins in this process (once).</summary>
    public static void Install()
    {
        lock (typeof(WindowsStandIn))
        {
            if (installed)
                return;
            Harmony harmony = new Harmony("rmsql.stubs.windows");
            harmony.Patch(AccessTools.Method(typeof(RegistryKey), "OpenRemoteBaseKey", new[] { typeof(RegistryHive), typeof(string) }),
                new HarmonyMethod(typeof(WindowsStandIn), "OpenRemoteBaseKey"));
            harmony.Patch(AccessTools.PropertyGetter(typeof(WindowsIdentity), "User"),
                new HarmonyMethod(typeof(WindowsStandIn), "User"));
            harmony.Patch(AccessTools.Method(typeof(Path), "InsecureGetFullPath"),
                new HarmonyMethod(typeof(WindowsStandIn), "GetFullPath"));
            harmony.Patch(AccessTools.Method(typeof(ServiceBase), "RequestAdditionalTime"),
                new HarmonyMethod(typeof(WindowsStandIn), "RequestAdditionalTime"));
            installed = true;
        }
    }

    // The remote registry service: this machine's hive for its own host name, any other machine is
    // unreachable.
    static bool OpenRemoteBaseKey(RegistryHive hKey, string machineName, ref RegistryKey __result)
    {
        if (!string.Equals(machineName, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            throw new IOException("The network path was not found.");
        __result = RegistryKey.OpenBaseKey(hKey, RegistryView.Default);
        return false;
    }

    // A local account's SID: S-1-5-21-<three numbers from the host name>-<rid from the uid>.
    static bool User(WindowsIdentity __instance, ref SecurityIdentifier __result)
    {
        byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Dns.GetHostName().ToLowerInvariant()));
        long uid = __instance.Token.ToInt64();
        __result = new SecurityIdentifier(string.Format("S-1-5-21-{0}-{1}-{2}-{3}",
            BitConverter.ToUInt32(hash, 0), BitConverter.ToUInt32(hash, 4), BitConverter.ToUInt32(hash, 8), 1000 + uid));
        return false;
    }

    // The service manager: mono-service sets no time limit on a stop, so the time asked for is granted.
    static bool RequestAdditionalTime()
    {
        return false;
    }

    // Drive letters: "c:\x\y" is "/x/y".
    static void GetFullPath(ref string path)
    {
        if (path != null && path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'))
            path = path.Substring(2).Replace('\\', '/');
    }
}
