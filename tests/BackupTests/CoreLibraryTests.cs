/*
 * Tests the CoreLibrary helpers against working endpoints. NetworkTools and MultiPartUpload talk
 * to a local HttpListener that echoes each request, XmlConfig edits a temp XML file, Logger writes
 * the dated log file and VisualLogger fills a RichTextBox, and CheckJson parses sample answers.
 * The echo server joins the method and path, content type, Authorization, Cookie and body with
 * bars, so each assertion reads straight off what the client sent. CompanyServerTests point
 * BACKUP_SERVER_URL at the Python server started by Servers, run the licence and remote-log calls
 * inside WithServer, and clear the variable afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CoreLibrary;
using CoreLibrary.LicenseModules;
using CoreLibrary.Log;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackupTests
{
    public class CoreLibraryTests
    {
        /// <summary>
        /// Static because the listener thread outlives the call; only /fail increments it, through
        /// Interlocked, since it runs on that thread.
        /// </summary>
        private static int _failedRequests;

        /// <summary>
        /// Answers every request with what it received; /cookie also sets a cookie, and /fail
        /// answers 500 and is counted.
        /// </summary>
        private static string StartEchoServer()
        {
            // The prefix ends in a slash, as HttpListener requires of every prefix.
            var url = "http://127.0.0.1:" + Servers.FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // One request is served at a time on a background thread, so the loop never keeps the
            // test process alive; the listener is never stopped and lasts for the rest of the run.
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    // The cookie header is added before any body bytes are written, since headers
                    // can't change once output has started.
                    if (context.Request.Url.AbsolutePath == "/cookie")
                        context.Response.Headers.Add("Set-Cookie", "session=abc; Path=/");
                    if (context.Request.Url.AbsolutePath == "/fail")
                    {
                        Interlocked.Increment(ref _failedRequests);
                        context.Response.StatusCode = 500;
                    }
                    // Reading the whole body gives the echo its last field, which is empty for a
                    // GET.
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // A form POST gives e.g. POST
                    // /form|application/x-www-form-urlencoded||session=abc|a=1+2&b=%26;
                    // string.Format turns missing headers into empty fields between the bars.
                    var echo = string.Format("{0} {1}|{2}|{3}|{4}|{5}", context.Request.HttpMethod, context.Request.Url.AbsolutePath,
                        context.Request.ContentType, context.Request.Headers["Authorization"], context.Request.Headers["Cookie"], body);
                    var data = Encoding.UTF8.GetBytes(echo);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    // Closing the response sends it and frees the connection before the next
                    // GetContext.
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url;
        }

        [Fact]
        public void NetworkToolsRequestsKeepCookiesAndSendWhatTheyAreGiven()
        {
            var url = StartEchoServer();
            // Starts as null, and the later calls expect session=abc back, so HttpGet must fill
            // this container through ref.
            CookieContainer cookies = null;

            Assert.StartsWith("GET /cookie|", NetworkTools.HttpGet(url + "cookie", ref cookies));
            // DictionaryToUrl is expected to encode the space as + and & as %26, and the cookie
            // set by /cookie is sent back.
            Assert.Equal("POST /form|application/x-www-form-urlencoded||session=abc|a=1+2&b=%26",
                NetworkTools.HttpPost(url + "form", NetworkTools.DictionaryToUrl(new Dictionary<string, string> { { "a", "1 2" }, { "b", "&" } }), ref cookies));
            // HttpPostJson is given no cookie container, so the cookie field stays empty.
            Assert.Equal("POST /json|application/json|||{\"x\":1}", NetworkTools.HttpPostJson(url + "json", "{\"x\":1}"));
            // BasicAuth is passed already encoded and is expected in the Authorization header
            // after Basic.
            var auth = NetworkTools.HttpRequestEx(new HttpParams { Url = url + "auth", IsPost = false, BasicAuth = "dXNlcjpwYXNz" });
            Assert.Equal(200, auth.RespCode);
            Assert.StartsWith("GET /auth||Basic dXNlcjpwYXNz|", auth.Body);
            // A POST that the server answers with an error is not sent a second time.
            Assert.Throws<WebException>(() => NetworkTools.HttpPostJson(url + "fail", "{}"));
            // Only this test calls /fail, so the static count for the whole run comes from this
            // one call.
            Assert.Equal(1, _failedRequests);

            var file = Path.GetTempFileName();
            // DownloadFile gets the container that /cookie filled earlier, so the saved file holds
            // the echo with session=abc.
            NetworkTools.DownloadFile(url + "file", file, cookies);
            Assert.Equal("GET /file|||session=abc|", File.ReadAllText(file));
            var downloadCookies = new CookieContainer();
            // A new container fetches /cookie first, and that stream is disposed so its connection
            // is freed before the next request.
            NetworkTools.DownloadStream(url + "cookie", downloadCookies).Dispose();
            Assert.Equal("GET /stream|||session=abc|", new StreamReader(NetworkTools.DownloadStream(url + "stream", downloadCookies)).ReadToEnd());
        }

        [Fact]
        public void MultiPartUploadSendsAFieldAndAFile()
        {
            var url = StartEchoServer();

            // The echo's last field is the raw multipart body, so its layout can be checked part
            // by part.
            var answer = MultiPartUpload.DoFormPost(new HttpParams { Url = url + "upload" }, new List<PostParam>
            {
                new PostParam("name", "value"),
                new PostParam("file", new FileParameter(Encoding.UTF8.GetBytes("file body"), "a.txt", "text/plain"))
            });

            Assert.StartsWith("POST /upload|multipart/form-data; boundary=", answer);
            Assert.Contains("Content-Disposition: form-data; name=\"name\"\r\n\r\nvalue\r\n", answer);
            // The file part is expected to carry its filename and its own Content-Type, then the
            // bytes, then the dashes of the next boundary.
            Assert.Contains("name=\"file\"; filename=\"a.txt\";\r\nContent-Type: text/plain\r\n\r\nfile body\r\n--", answer);
        }

        /// <summary>
        /// Wraps XmlConfig's ReadSettingNode and WriteSettingNode with the App.Settings section
        /// path, so the tests pass only a file and a setting name.
        /// </summary>
        class SettingsFile : XmlConfig
        {
            public static string Get(string path, string name) { return ReadSettingNode(path, "/configuration/userSettings/App.Settings", name); }
            public static void Set(string path, string name, string value) { WriteSettingNode(path, "/configuration/userSettings/App.Settings", name, value); }
        }

        [Fact]
        public void XmlConfigReadsChangesAndAddsASetting()
        {
            var path = Path.GetTempFileName();
            // The file holds one setting, Port, in the layout of a .NET user-settings section.
            File.WriteAllText(path, "<configuration><userSettings><App.Settings><setting name=\"Port\" serializeAs=\"String\"><value>80</value></setting></App.Settings></userSettings></configuration>");

            Assert.Equal("80", SettingsFile.Get(path, "Port"));
            // A setting that doesn't exist is expected to read as null rather than throw.
            Assert.Null(SettingsFile.Get(path, "Host"));
            SettingsFile.Set(path, "Port", "8080");
            // Host is not in the file yet, so this Set is expected to add a new setting node
            // instead of changing one.
            SettingsFile.Set(path, "Host", "local");

            Assert.Equal("8080", SettingsFile.Get(path, "Port"));
            Assert.Equal("local", SettingsFile.Get(path, "Host"));
        }

        /// <summary>
        /// Rebuilds the path Logger is expected to write: the app folder, then Logs, then a
        /// MM.dd.yy folder for today, then the app name with .log; a missing file reads as empty.
        /// </summary>
        internal static string TodaysLog(string appName)
        {
            var path = Path.Combine(Pathes.GetAppFolder(appName), "Logs", string.Format("{0:MM.dd.yy}", DateTime.Now), appName + ".log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        [Fact]
        public void LoggerWritesToTheDatedFileUnderTheAppFolder()
        {
            // AppName picks the folder that TodaysLog reads; the remote-log test uses the same
            // name.
            Logger.AppName = "BackupTests";
            // A GUID makes the message unique, so lines from earlier runs in the same day's file
            // can't satisfy the check.
            var message = "logged " + Guid.NewGuid();

            Logger.LogMsg(message);

            // Logger is expected to put ': ' directly before the message on its line.
            Assert.Contains(": " + message, TodaysLog("BackupTests"));
        }

        [Fact]
        public void VisualLoggerWritesIntoTheRichTextBoxInTheLevelsColour()
        {
            // Showing the form creates the control handles before VisualLogger writes through
            // InvokeForm.
            using (var form = new Form())
            {
                var box = new RichTextBox();
                form.Controls.Add(box);
                form.Show();
                VisualLogger.InvokeForm = form;
                VisualLogger.RichBox = box;

                // With false as the second argument, the box is expected to hold only the message
                // and a newline.
                VisualLogger.LogError("went wrong", false);

                Assert.Equal("went wrong\n", box.Text.Replace("\r", ""));
                // Selecting the first four characters reads the colour they were written in,
                // expected red for an error.
                box.Select(0, 4);
                Assert.Equal(Color.Red.ToArgb(), box.SelectionColor.ToArgb());
            }
        }

        [Fact]
        public void CheckJsonThrowsWithTheServersMessage()
        {
            // A JSON answer with no error key is returned parsed, so its result field can be read.
            Assert.Equal("1", (string)CommonTools.CheckJson("{\"result\":\"1\"}")["result"]);
            Assert.Equal("Wrong password", Assert.Throws<InvalidOperationException>(() => CommonTools.CheckJson("{\"error\":\"Wrong password\"}")).Message);
            // A body that isn't JSON is expected to become the exception message as it stands.
            Assert.Equal("Service down", Assert.Throws<InvalidOperationException>(() => CommonTools.CheckJson("Service down")).Message);
        }
    }

    public class CompanyServerTests
    {
        /// <summary>
        /// Acts as both the message window and the account prompt: shown messages pile up as title,
        /// ': ', message and ';', and any prompt answers asked.
        /// </summary>
        class Recorder : IMessageShow, IGetInfoForm
        {
            public string Shown = "";
            public void ShowMessage(string title, string message) { Shown += title + ": " + message + ";"; }
            public bool GetInfo(out string accountCode) { accountCode = "asked"; return true; }
        }

        /// <summary>
        /// Sets BACKUP_SERVER_URL only for the action, and the finally clears it even when an
        /// assertion throws, so later tests see no server set.
        /// </summary>
        private static void WithServer(string url, Action action)
        {
            Environment.SetEnvironmentVariable("BACKUP_SERVER_URL", url);
            try
            {
                action();
            }
            finally
            {
                Environment.SetEnvironmentVariable("BACKUP_SERVER_URL", null);
            }
        }

        [Fact]
        public void TheLicenceIsRefusedAndTheStartStopped()
        {
            // A GUID-named app folder holding account.txt with ACC1, the file that GetAccountCode
            // is expected to read.
            var appFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(appFolder);
            File.WriteAllText(Path.Combine(appFolder, "account.txt"), "ACC1");
            var recorder = new Recorder();
            // The recorder is passed as both GetInfoForm and MessageShow, so every prompt and
            // message LicenseUpdate makes goes to it.
            var licenseUpdate = new LicenseUpdate(new LicenseConfigNg
            {
                AppFolder = appFolder, AppName = "Backup", AppVersion = 107, Logger = new RemoteLog(),
                WaitForm = new WaitFormImpl(), GetInfoForm = recorder, MessageShow = recorder
            });

            WithServer(Servers.CompanyUrl, () =>
            {
                // The answer is ACC1 and not asked, so the code came from account.txt without a
                // prompt.
                Assert.Equal("ACC1", licenseUpdate.GetAccountCode(false, false));
                var response = licenseUpdate.RequestData(true);
                // Asked again after RequestData to show the request left the account code
                // unchanged.
                Assert.Equal("ACC1", licenseUpdate.GetAccountCode(false, false));
                licenseUpdate.ContinueUpdate(response, true);
                // The server's refusal is expected to come out as UnauthorizedAccessException when
                // interpreted, with the response state set to refused.
                Assert.Throws<UnauthorizedAccessException>(() => licenseUpdate.InterpretLicense(response));
                Assert.Equal("refused", response.state);
            });
            // Exactly one message is expected over all the calls, with the title and the text
            // joined by ': '.
            Assert.Equal("Backup licence: No licence for this account.;", recorder.Shown);
        }

        [Fact]
        public void RemoteLogReachesTheServerAndTheLogFile()
        {
            Logger.AppName = "BackupTests";
            // A GUID makes the message findable among whatever else the server has received.
            var message = "remote " + Guid.NewGuid();

            WithServer(Servers.CompanyUrl, () =>
            {
                RemoteLog.LogException(new InvalidOperationException(message), true);
                var received = "";
                // Polls /messages up to 100 times, 100 ms apart, so about ten seconds, because the
                // entry is not there as soon as LogException returns.
                for (var i = 0; i < 100 && !received.Contains(message); i++)
                {
                    Thread.Sleep(100);
                    received = new WebClient().DownloadString(Servers.CompanyUrl + "/messages");
                }
                // Another test's log call can reach the server later, so the entry is found by its text.
                var logged = JArray.Parse(received).Children<JObject>().First(entry => ((string)entry["msg"]).Contains(message));
                Assert.Contains(message, (string)logged["msg"]);
                Assert.Equal(2, (int)logged["level"]);
            });
            // The same exception is also expected in today's local log, after error: and the
            // exception type.
            Assert.Contains("error: System.InvalidOperationException: " + message, CoreLibraryTests.TodaysLog("BackupTests"));
        }

        [Fact]
        public void WithNoServerALogCallReturnsAtOnceWithoutThrowing()
        {
            // A port found free and never opened, so nothing answers at this URL.
            WithServer("http://127.0.0.1:" + Servers.FreePort(), () =>
            {
                var watch = Stopwatch.StartNew();
                RemoteLog.LogMsg("nobody listens", LogLevel.Warning, true);
                // Staying under 500 ms shows that the call did not wait for the connection to
                // fail.
                Assert.InRange(watch.ElapsedMilliseconds, 0, 500);
                // The sleep lets any attempt still running in the background finish while
                // BACKUP_SERVER_URL still points at the closed port, before WithServer clears it.
                Thread.Sleep(500);
            });
        }
    }
}
