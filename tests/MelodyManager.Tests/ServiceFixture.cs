/*
 * ServiceFixture is shared by all tests of a class through IClassFixture. The constructor copies
 * the checkout, picks a port, starts the server and waits for it to answer a ping. Get turns
 * failures into an empty string so that callers can poll, and Dispose stops the server and deletes
 * the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace MelodyManager.Tests
{
    /// <summary>
    /// Starts the built application with its start command, stubs/serve, from a copy of the
    /// checkout in a temp folder, so its job folders and queue file are its own.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "MelodyManager." + Guid.NewGuid());
        public readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        private readonly Process serve;

        public ServiceFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries to the first folder that holds MelodyManager.csproj.
            // If none is found, root becomes null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "MelodyManager.csproj")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            foreach (string name in new[] { "bin", "src", "stubs" })
                CopyFolder(Path.Combine(root, name), Path.Combine(Folder, name));
            Directory.CreateDirectory(Path.Combine(Folder, "App_Data"));
            File.Copy(Path.Combine(root, "Global.asax"), Path.Combine(Folder, "Global.asax"));
            File.Copy(Path.Combine(root, "Web.config"), Path.Combine(Folder, "Web.config"));

            // Binding to port 0 lets the system choose a free port, which is released so that the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Client.BaseAddress = new Uri("http://127.0.0.1:" + port + "/");
            serve = Process.Start(new ProcessStartInfo("bash", "stubs/serve " + port)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Both output streams are read and discarded, so the child process never blocks on a
            // full pipe.
            serve.OutputDataReceived += (sender, e) => { };
            serve.ErrorDataReceived += (sender, e) => { };
            serve.BeginOutputReadLine();
            serve.BeginErrorReadLine();
            // The constructor returns only once ping answers with ok, and otherwise throws
            // TimeoutException after 90 seconds.
            WaitFor(() => Get("Admin/ping").Contains("ok"));
        }

        public string Get(string path)
        {
            try
            {
                // GetStringAsync fails on a refused connection and on any error status, and
                // .Result wraps that failure in AggregateException, so both cases give an empty
                // string.
                return Client.GetStringAsync(path).Result;
            }
            catch (AggregateException)
            {
                return string.Empty;
            }
        }

        public string FilePath(params string[] parts)
        {
            return Path.Combine(Folder, Path.Combine(parts));
        }

        public static string JobId(string reply)
        {
            // Returns the text of the first jobid element, or an empty string when the reply has
            // none.
            return Regex.Match(reply, "<jobid>([^<]*)</jobid>").Groups[1].Value;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Checks every 200 ms and gives up after 90 seconds.
            var deadline = DateTime.Now.AddSeconds(90);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException();
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // The TERM signal goes through the kill command, then the server gets up to 10 seconds
            // to exit before its folder is deleted.
            Process.Start("kill", "-TERM " + serve.Id).WaitForExit();
            serve.WaitForExit(10000);
            Directory.Delete(Folder, true);
        }

        private static void CopyFolder(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(source))
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
        }
    }
}
