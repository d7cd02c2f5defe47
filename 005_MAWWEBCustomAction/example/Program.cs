using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using MAWWEB.CustomAction.Extensions;
using Microsoft.Deployment.WindowsInstaller;

namespace MAWWEB.CustomAction.Example
{
    /// <summary>
    /// Does the Windows Installer's part for the custom actions: it sets the session's CustomActionData from
    /// Key=Value arguments, calls each named action in turn in this one process (as DTF would, an exception is a
    /// failure), and prints each result and then the installer log (msi.dll is the stand-in in stubs/msi).
    /// Usage: MAWWEBCustomAction.Example.exe Action [Action ...] [Key=Value ...]
    /// Exits with 0 when every action succeeded, else 1.
    /// </summary>
    public static class Program
    {
        private const int SessionHandle = 1;

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiSetPropertyW")]
        private static extern uint MsiSetProperty(int install, string name, string value);

        public static int Main(string[] args)
        {
            string[] actions = args.Where(a => !a.Contains("=")).ToArray();
            if (actions.Length == 0)
            {
                Console.Error.WriteLine("Usage: MAWWEBCustomAction.Example.exe Action [Action ...] [Key=Value ...]");
                return 2;
            }

            var data = new CustomActionData();
            foreach (string pair in args.Where(a => a.Contains("=")))
            {
                int split = pair.IndexOf('=');
                data[pair.Substring(0, split)] = pair.Substring(split + 1);
            }

            string log = Path.GetTempFileName();
            MsiSetProperty(SessionHandle, "MsiLogFileLocation", log);
            MsiSetProperty(SessionHandle, "CustomActionData", data.ToString());

            bool allSucceeded = true;
            foreach (string action in actions)
            {
                ActionResult result = Run(action);
                Console.WriteLine(action + ": " + result);
                allSucceeded &= result == ActionResult.Success;
            }

            Console.WriteLine("--- installer log ---");
            Console.Write(File.ReadAllText(log));
            File.Delete(log);
            return allSucceeded ? 0 : 1;
        }

        private static ActionResult Run(string action)
        {
            MethodInfo entry = typeof(SessionExtensions).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m.GetCustomAttribute<CustomActionAttribute>() is CustomActionAttribute attribute &&
                                     (attribute.Name ?? m.Name) == action);
            if (entry == null)
                throw new ArgumentException("No custom action named " + action);

            Session session = Session.FromHandle((IntPtr)SessionHandle, false);
            try
            {
                return (ActionResult)entry.Invoke(null, new object[] { session });
            }
            catch (TargetInvocationException e)
            {
                session.Log("Exception thrown by custom action: " + e.InnerException);
                return ActionResult.Failure;
            }
        }
    }
}
