using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using System.Threading;
using AldeLix.DraroLio.Data_management.Base;
using AldeLix.Services.Singletones.SettingsService;

namespace Maw.Tests.AldeLix
{
    /// <summary>Points the agent's settings, local store and working directory at a fresh folder.</summary>
    public static class AgentSandbox
    {
        private static Thread IconThread;

        public static string Enter(string settingsJson = "{\"LocationName\":\"Lobby\"}")
        {
            TestSupport.KeepAgentSettingsUntilTheRunEnds();
            // The tray icon is made first, as the agent makes it on its UI thread before anything runs, on a thread of its
            // own that runs nothing else: notices are posted there and never shown. Made on a test's thread, which may be a
            // pool thread, a handler run there later would show the notice itself, and that window would leave the thread a
            // context whose queue nobody pumps, so the agent's awaits there would never go on.
            var tray = typeof(SettingsService).Assembly.GetType("AldeLix.Services.UIworkers.TrayIconService");
            if (IconThread == null)
            {
                var made = new ManualResetEventSlim();
                Exception failed = null;
                IconThread = new Thread(() =>
                {
                    try { tray.GetMethod("Init").Invoke(null, null); }
                    catch (Exception e) { failed = e; }
                    made.Set();
                    Thread.Sleep(Timeout.Infinite);
                }) { IsBackground = true };
                IconThread.Start();
                made.Wait();
                if (failed != null) throw failed;
                // The agent disposes its icon when it ends; here the process ends with it, and Mono's finalizer of an icon
                // that has shown a notice posts to the display's connection, already closed then, and fails the run.
                var icon = tray.GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                GC.SuppressFinalize(tray.GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(icon));
            }
            var folder = TestSupport.NewTempFolder();
            var type = typeof(SettingsService);
            type.GetField("AppFolderPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, folder);
            type.GetField("ConfigFilename", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Path.Combine(folder, "configs.json"));
            type.GetField("_config", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(SettingsService.Instance, null);
            File.WriteAllText(Path.Combine(folder, "configs.json"), settingsJson);
            typeof(global::AldeLix.DraroLio.SystemManagement.SystemManager).GetField("ClientConfigFile").SetValue(null, Path.Combine(folder, "configs.json"));
            BaseRepository.FilePath = Path.Combine(folder, "data.json");
            Directory.SetCurrentDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The agent in a sandbox with a gateway on 127.0.0.1 that records each request ("METHOD path body")
        /// and answers 200 "true", and a token the agent sends with its calls.
        /// </summary>
        public static HttpListener EnterWithGateway(BlockingCollection<string> requests)
        {
            var port = TestSupport.FreePort();
            Enter($"{{\"GatewayIp\":\"127.0.0.1\",\"GatewayPort\":{port},\"LocationName\":\"Lobby\"}}");
            new global::AldeLix.Services.Auth.TokenManager().RefreshToken(new global::AldeLix.Services.Auth.TokenModel { AccessToken = "tok", ExpiresAt = DateTime.Now.AddMinutes(10) });
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    requests.Add($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {body}");
                    var answer = Encoding.UTF8.GetBytes("true");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        /// <summary>HKEY_LOCAL_MACHINE of Mono's registry kept in a fresh folder from here on, for this process.</summary>
        public static void PrivateMachineRegistry()
        {
            var handler = typeof(Microsoft.Win32.RegistryKey).Assembly.GetType("Microsoft.Win32.KeyHandler");
            handler.GetField("machine_store", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, TestSupport.NewTempFolder());
            foreach (var table in new[] { "key_to_handler", "dir_to_handler" })
                ((System.Collections.Hashtable)handler.GetField(table, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        /// <summary>A program of that name first on PATH that adds the arguments it is started with as a line of the returned file.</summary>
        public static string RecordingProgram(string name)
        {
            var bin = TestSupport.NewTempFolder();
            var record = Path.Combine(bin, "started");
            File.WriteAllText(Path.Combine(bin, name), $"#!/bin/sh\necho \"$@\" >> '{record}'\n");
            TestSupport.Run("chmod", "+x " + Path.Combine(bin, name));
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            return record;
        }

        /// <summary>Runs a command's handler as the hub connection does, on a pool thread, and waits for it to end.</summary>
        public static void AsHub(Func<Task> handler)
        {
            if (!Task.Run(handler).Wait(30000)) throw new TimeoutException("The handler did not end");
        }

        /// <summary>Waits up to the timeout for the condition; true when it came.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 30000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>The command line of a running process (Linux /proc), empty when it is gone.</summary>
        public static string CommandLine(int pid)
        {
            try { return File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' '); }
            catch (IOException) { return string.Empty; }
        }

        public static bool Running(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; }
            catch (ArgumentException) { return false; }
        }
    }
}
