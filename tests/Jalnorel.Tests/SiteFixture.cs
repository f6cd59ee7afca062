/*
 * The fixture starts the site once for every test class in the "Site" collection and stops it when
 * they are done. The constructor finds the repository root, picks free ports, removes any earlier
 * database file and runs start.sh through bash. It passes PORT, FCGI_PORT, JALNOREL_DB and
 * SKIP_BUILD, then polls the login page until it answers 200 or 120 seconds pass. Tests build
 * addresses with Url, get cookie-keeping clients from Client or SignIn, and send forms with Post,
 * all blocking on .Result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Jalnorel.Tests
{
    /// <summary>One site for the whole test run, started as the README starts it, on a free port with its own database file.</summary>
    public class SiteFixture : IDisposable
    {
        private readonly Process process;

        public SiteFixture()
        {
            var root = Root();
            Port = FreePort();
            // The database file is named after the port. File.Delete does nothing when the file
            // does not exist yet.
            DatabasePath = Path.Combine(Path.GetTempPath(), "jalnorel-test-" + Port + ".db");
            File.Delete(DatabasePath);
            // Setting the variable in this process too lets test code such as Database and
            // SettingContext open the same file as the site.
            Environment.SetEnvironmentVariable("JALNOREL_DB", DatabasePath);
            var start = new ProcessStartInfo("bash", Path.Combine(root, "start.sh")) { UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = Port.ToString();
            start.EnvironmentVariables["FCGI_PORT"] = FreePort().ToString();
            start.EnvironmentVariables["JALNOREL_DB"] = DatabasePath;
            start.EnvironmentVariables["SKIP_BUILD"] = "1";
            process = Process.Start(start);
            var deadline = DateTime.Now.AddSeconds(120);
            using (var client = new HttpClient())
            {
                while (true)
                {
                    try
                    {
                        // While the site is still starting, refused connections come out of
                        // .Result as AggregateException and are ignored. A non-200 answer also
                        // just waits another 500 ms.
                        if (client.GetAsync(Url("/talnovio/Account/Login")).Result.StatusCode == HttpStatusCode.OK)
                            break;
                    }
                    catch (AggregateException)
                    {
                    }
                    if (DateTime.Now > deadline)
                        throw new TimeoutException("The site did not start on port " + Port);
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>The repository's root: the folder of start.sh.</summary>
        public static string Root()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up the parent folders from the test binaries' folder until one holds start.sh.
            while (!File.Exists(Path.Combine(root, "start.sh")))
                root = Path.GetDirectoryName(root);
            return root;
        }

        public static int FreePort()
        {
            // Binding to port 0 on loopback makes the OS choose an unused port, which is read back
            // before the listener is released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public int Port { get; private set; }
        public string DatabasePath { get; private set; }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + path;
        }

        /// <summary>A browser-like client with its own cookie jar, which follows no redirect by itself.</summary>
        public HttpClient Client()
        {
            return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false });
        }

        /// <summary>The answer's body, HTML entities decoded.</summary>
        public static string Text(HttpResponseMessage response)
        {
            return WebUtility.HtmlDecode(response.Content.ReadAsStringAsync().Result);
        }

        public string Get(HttpClient client, string path)
        {
            return Text(client.GetAsync(Url(path)).Result);
        }

        /// <summary>
        /// Fields alternate name then value, so ("a", "1", "b", "2") posts a=1&amp;b=2 as a
        /// URL-encoded form.
        /// </summary>
        public HttpResponseMessage Post(HttpClient client, string path, params string[] fields)
        {
            var values = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < fields.Length; i += 2)
                values.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            return client.PostAsync(Url(path), new FormUrlEncodedContent(values)).Result;
        }

        /// <summary>
        /// A successful sign-in answers 302, and the auth cookie stays in this client's container
        /// for the requests that follow.
        /// </summary>
        public HttpClient SignIn(string userName = "admin", string password = "Admin.123")
        {
            var client = Client();
            var response = Post(client, "/talnovio/Account/Login", "userName", userName, "password", password);
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            return client;
        }

        public void Dispose()
        {
            // Sends SIGTERM through the kill command, then waits up to 20 seconds for the site's
            // process to exit.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(20000);
        }
    }

    /// <summary>
    /// xUnit gives every class marked [Collection("Site")] this one SiteFixture instance and does
    /// not run those classes in parallel with each other.
    /// </summary>
    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
