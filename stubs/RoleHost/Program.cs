// Example host: does the cloud fabric's part for a role assembly, with the stand-in RoleEnvironment
// (its environment variables name the ServiceConfiguration file and the instance).
// RoleHost.exe <role assembly>: creates the role's RoleEntryPoint with its parameterless
// constructor, calls OnStart, runs Run on its own thread and calls OnStop on Enter.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace RoleHost
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());

            var assembly = Assembly.LoadFrom(args[0]);
            var entryPointType = assembly.GetTypes().First(t => typeof(RoleEntryPoint).IsAssignableFrom(t) && !t.IsAbstract);
            var role = (RoleEntryPoint)Activator.CreateInstance(entryPointType);

            if (!role.OnStart()) return;

            new Thread(role.Run) { IsBackground = true }.Start();

            Console.ReadLine();
            role.OnStop();
        }
    }
}
