/*
 * Test helpers that give each test isolated folders and a local patch server. Temp makes unique
 * directories and writes files, and TempRoot swaps Paths.Root for a test's duration. Site serves
 * its folder over HttpListener on a background thread, records each requested path, and publishes
 * manifests signed with a per-process RSA key. The static constructor writes that key's public
 * half to Updater.KeyFile before any Site is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// Paths.Root, the environment and fixed ports are shared by the tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxlaVan.Tests
{
    static class Temp
    {
        public static string Dir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets its own folder
            // under a shared ixlavan-tests parent.
            string d = Path.Combine(Path.GetTempPath(), "ixlavan-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static void Write(string file, string text)
        {
            // Creates any missing parent folders, so nested paths such as launcher/files/x can be
            // written directly.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }
    }

    // Points Paths.Root at a fresh temporary folder until disposed.
    sealed class TempRoot : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the previous root is captured
        /// before it is replaced.
        /// </summary>
        readonly string saved = Paths.Root;
        public TempRoot() { Paths.Root = Temp.Dir(); }
        public void Dispose() { Paths.Root = saved; }
    }

    // A patch host on a free loopback port, serving a temporary folder and recording each request.
    sealed class Site : IDisposable
    {
        public readonly string Dir = Temp.Dir();
        public readonly string Url;
        public readonly List<string> Requests = new List<string>();
        readonly HttpListener listener = new HttpListener();
        static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);

        // The launcher trusts manifests signed by this test publisher's key.
        static Site()
        {
            Updater.KeyFile = Path.Combine(Temp.Dir(), "launcher_key.xml");
            // ToXmlString(false) exports only the public modulus and exponent, which are enough to
            // verify signatures.
            File.WriteAllText(Updater.KeyFile, Key.ToXmlString(false));
        }

        public Site()
        {
            // Binding to port 0 lets the OS pick a free loopback port, which then becomes the
            // listener's URL.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive after the tests finish.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, and returning here ends the
                // thread.
                try { c = listener.GetContext(); }
                catch (Exception) { return; }
                // For example, "/launcher/manifest.txt" is recorded as "launcher/manifest.txt",
                // which is the form Count compares against.
                string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
                // Requests is shared by the server thread and the test thread, so every access is
                // locked.
                lock (Requests) Requests.Add(path);
                string file = Path.Combine(Dir, path);
                if (File.Exists(file))
                {
                    byte[] body = File.ReadAllBytes(file);
                    c.Response.ContentLength64 = body.Length;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                }
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }

        public void Add(string path, string text) { Temp.Write(Path.Combine(Dir, path), text); }

        // launcher/manifest.txt and its signature for the given client files, each published under launcher/files/.
        public void Publish(string version, params string[] pathAndText)
        {
            // Each file adds a tab-separated line: lowercase hex SHA-1, byte length, relative
            // path. For example, "a.txt" holding "hi" gives the hash, then 2, then a.txt.
            string manifest = "#version " + version + "\n";
            // Arguments come in path/text pairs; an odd count makes pathAndText[i + 1] throw.
            for (int i = 0; i < pathAndText.Length; i += 2)
            {
                Add("launcher/files/" + pathAndText[i], pathAndText[i + 1]);
                using (SHA1 sha = SHA1.Create())
                {
                    byte[] data = File.ReadAllBytes(Path.Combine(Dir, "launcher/files/" + pathAndText[i]));
                    manifest += BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant()
                        + "\t" + data.Length + "\t" + pathAndText[i] + "\n";
                }
            }
            Add("launcher/manifest.txt", manifest);
            // The signature covers the UTF-8 bytes of the exact manifest text, hashed with
            // SHA-256, and is stored as raw bytes.
            File.WriteAllBytes(Path.Combine(Dir, "launcher/manifest.sig"), Key.SignData(Encoding.UTF8.GetBytes(manifest), "SHA256"));
        }

        public int Count(string path)
        {
            // Only exact path matches are counted, so path must omit the leading slash.
            lock (Requests) return Requests.FindAll(delegate(string r) { return r == path; }).Count;
        }

        public void Dispose() { listener.Close(); }
    }
}
