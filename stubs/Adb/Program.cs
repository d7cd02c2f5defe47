// Stand-in for the Android Debug Bridge program (adb): no Android device is attached to this host.
// The devices are folders under $ADB_STANDIN_HOME (default ~/.adb-standin), one per serial:
// "<name>" for a device on USB (always attached), "<ip>:<port>" for one on the network (attached once
// connected). A device folder may hold "model" (its model name); the stand-in keeps there "connected",
// "running" (the packages started), "apps/" (installed packages) and "fs/" (the device's files).
// Commands: devices [-l], connect, disconnect, [-s <serial>] tcpip|shell cat|monkey -p|am force-stop|pidof|push|install|reboot.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AdbStandIn
{
    public static class Program
    {
        static readonly string Home = Environment.GetEnvironmentVariable("ADB_STANDIN_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".adb-standin");

        static string Folder(string serial) => Path.Combine(Home, serial);

        static bool Attached(string serial) => Directory.Exists(Folder(serial))
            && (!serial.Contains(":") || File.Exists(Path.Combine(Folder(serial), "connected")));

        static string WithPort(string address) => address.Contains(":") ? address : address + ":5555";

        static int Fail(string message, int code = 1)
        {
            Console.Error.WriteLine(message);
            return code;
        }

        public static int Main(string[] args)
        {
            var list = args.ToList();
            string serial = null;
            if (list.Count > 1 && list[0] == "-s")
            {
                serial = list[1];
                list.RemoveRange(0, 2);
            }
            if (list.Count == 0) return Fail("adb: usage: adb [-s SERIAL] COMMAND");
            var command = list[0];
            var rest = list.Skip(1).ToList();
            switch (command)
            {
                case "devices": return Devices(rest.Contains("-l"));
                case "connect": return Connect(rest.FirstOrDefault());
                case "disconnect": return Disconnect(rest.FirstOrDefault());
            }
            var attached = Directory.Exists(Home) ? Directory.GetDirectories(Home).Select(Path.GetFileName).Where(Attached).ToList() : new List<string>();
            if (serial == null)
            {
                if (attached.Count != 1) return Fail(attached.Count == 0 ? "adb: no devices/emulators found" : "adb: more than one device/emulator");
                serial = attached[0];
            }
            else if (!attached.Contains(serial))
            {
                return Fail($"adb: device '{serial}' not found");
            }
            var device = Folder(serial);
            switch (command)
            {
                case "tcpip":
                    // Only prints the message. Real adb restarts the device's daemon listening on
                    // TCP, but nothing in the device folder changes here, so a network serial
                    // still needs its own folder and a connect.
                    Console.WriteLine("restarting in TCP mode port: " + (rest.FirstOrDefault() ?? "5555"));
                    return 0;
                case "shell": return Shell(device, rest);
                case "push": return Push(device, rest);
                case "install": return Install(device, rest.Where(a => !a.StartsWith("-")).LastOrDefault());
                case "reboot":
                    File.Delete(Path.Combine(device, "running"));
                    if (serial.Contains(":")) File.Delete(Path.Combine(device, "connected"));
                    return 0;
                default: return Fail($"adb: unknown command {command}");
            }
        }

        static int Devices(bool long_)
        {
            Console.WriteLine("List of devices attached");
            if (!Directory.Exists(Home)) return 0;
            var transport = 1;
            foreach (var serial in Directory.GetDirectories(Home).Select(Path.GetFileName).Where(Attached).OrderBy(s => s))
            {
                var modelFile = Path.Combine(Folder(serial), "model");
                var model = File.Exists(modelFile) ? File.ReadAllText(modelFile).Trim().Replace(' ', '_') : "Android";
                Console.WriteLine(long_ ? $"{serial}\tdevice product:{model} model:{model} device:{model} transport_id:{transport++}" : $"{serial}\tdevice");
            }
            return 0;
        }

        static int Connect(string address)
        {
            if (address == null) return Fail("adb: usage: adb connect HOST[:PORT]");
            var serial = WithPort(address);
            if (!Directory.Exists(Folder(serial)))
            {
                Console.WriteLine($"failed to connect to '{serial}': No route to host");
                return 1;
            }
            var marker = Path.Combine(Folder(serial), "connected");
            if (File.Exists(marker))
            {
                Console.WriteLine("already connected to " + serial);
                return 0;
            }
            File.WriteAllText(marker, DateTime.Now.ToString("o"));
            Console.WriteLine("connected to " + serial);
            return 0;
        }

        static int Disconnect(string address)
        {
            if (address == null) return Fail("adb: usage: adb disconnect HOST[:PORT]");
            var serial = WithPort(address);
            if (!Attached(serial)) return Fail($"error: no such device '{serial}'");
            File.Delete(Path.Combine(Folder(serial), "connected"));
            Console.WriteLine("disconnected " + serial);
            return 0;
        }

        static string OnDevice(string device, string path) => Path.Combine(device, "fs", path.TrimStart('/'));

        static List<string> Running(string device)
        {
            var file = Path.Combine(device, "running");
            return File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Length > 0).ToList() : new List<string>();
        }

        static int Shell(string device, List<string> words)
        {
            var program = words.FirstOrDefault();
            var running = Running(device);
            switch (program)
            {
                case "cat":
                    var path = words.ElementAtOrDefault(1) ?? string.Empty;
                    if (!File.Exists(OnDevice(device, path))) return Fail($"cat: {path}: No such file or directory");
                    Console.Write(File.ReadAllText(OnDevice(device, path)));
                    return 0;
                case "monkey":
                    var package = words.SkipWhile(w => w != "-p").Skip(1).FirstOrDefault();
                    if (package == null) return Fail("** Error: no package given", 2);
                    if (!running.Contains(package)) running.Add(package);
                    File.WriteAllLines(Path.Combine(device, "running"), running);
                    Console.WriteLine("Events injected: 1");
                    return 0;
                case "am":
                    if (words.ElementAtOrDefault(1) != "force-stop") return Fail("am: unknown command", 255);
                    running.Remove(words.ElementAtOrDefault(2));
                    File.WriteAllLines(Path.Combine(device, "running"), running);
                    return 0;
                case "pidof":
                    var index = running.IndexOf(words.ElementAtOrDefault(1));
                    if (index < 0) return 1;
                    // The number printed is made up: 1000 plus the package's position in the
                    // running file. Real adb pidof prints the process's real id. This value shifts
                    // when an earlier package is force-stopped.
                    Console.WriteLine(1000 + index);
                    return 0;
                default:
                    return Fail($"/system/bin/sh: {program}: inaccessible or not found", 127);
            }
        }

        static int Push(string device, List<string> files)
        {
            if (files.Count < 2) return Fail("adb: push requires an argument");
            var local = files[0];
            if (!File.Exists(local)) return Fail($"adb: error: cannot stat '{local}': No such file or directory");
            var target = OnDevice(device, files[1]);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // The remote path is always treated as a file name, unlike adb, which puts the file
            // inside the target when the target is a directory.
            File.Copy(local, target, true);
            Console.WriteLine($"{local}: 1 file pushed, 0 skipped.");
            return 0;
        }

        static int Install(string device, string apk)
        {
            if (apk == null || !File.Exists(apk)) return Fail($"adb: failed to stat {apk}: No such file or directory");
            Directory.CreateDirectory(Path.Combine(device, "apps"));
            File.Copy(apk, Path.Combine(device, "apps", Path.GetFileName(apk)), true);
            Console.WriteLine("Performing Streamed Install");
            Console.WriteLine("Success");
            return 0;
        }
    }
}
