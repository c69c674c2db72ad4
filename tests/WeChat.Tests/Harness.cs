using System;
using System.Configuration;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// 测试共用网站与替代服务的状态，按顺序执行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeChat.Tests
{
    /// <summary>
    /// Json parses Body again on each read, so it throws if the body is not a JSON object.
    /// </summary>
    public class Reply
    {
        public int Status;
        public string Body;
        public string Location;
        public JObject Json { get { return JObject.Parse(Body); } }
    }

    /// <summary>
    /// 运行中的网站(scripts/test.sh 启动)与替代服务
    /// </summary>
    public static class Site
    {
        public const string BaseUrl = "http://127.0.0.1:8090";
        public const string StandIn = "http://127.0.0.1:8091";

        public static readonly string Root = FindRoot();
        public static readonly JObject Data = JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "standin-data.json")));

        /// <summary>
        /// Walks up from the test output directory to the first ancestor that contains a stubs
        /// directory, and treats that as the repository root.
        /// </summary>
        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            return dir;
        }

        /// <summary>
        /// Read and set only under the lock in UseTestConfig, so the swap happens once per process.
        /// </summary>
        private static bool testConfig = false;

        /// <summary>
        /// 进程内调用 WeChatProc 的测试先调用：Mono 的 System.Web 在 xunit 的应用程序域里初始化时
        /// 会把配置系统换成网站配置(读不到 App.config)，这里先让它初始化，再换回 App.config 的配置系统
        /// </summary>
        public static void UseTestConfig()
        {
            lock (typeof(Site))
            {
                if (testConfig) return;
                // The App.config system is captured before System.Web is touched. The UrlEncode
                // call forces System.Web to initialise and replace it, and the saved one is then
                // written back. If the private field is absent, nothing is restored.
                FieldInfo field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
                object appConfig = field == null ? null : field.GetValue(null);
                System.Web.HttpUtility.UrlEncode(" ");
                if (appConfig != null) field.SetValue(null, appConfig);
                testConfig = true;
            }
        }

        /// <summary>
        /// 进程内调用时临时改写 appSettings(键、值成对)，action 执行后恢复；
        /// Mono 每次读 AppSettings 都由缓存的 Configuration 生成，这里改的是它的 appSettings 节
        /// </summary>
        public static void WithSettings(Action action, params string[] keyValues)
        {
            // Reaches the cached Configuration behind ConfigurationManager, so changes to its
            // appSettings show up in later AppSettings reads.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Configuration config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system);
            KeyValueConfigurationCollection settings = config.AppSettings.Settings;
            // old is indexed like keyValues, so only even slots are used. A null slot means the
            // key was absent and is not re-added when restoring. For example, ("k","v") saves the
            // old value of k at old[0].
            string[] old = new string[keyValues.Length];
            try
            {
                for (int i = 0; i < keyValues.Length; i += 2)
                {
                    old[i] = settings[keyValues[i]] == null ? null : settings[keyValues[i]].Value;
                    // Removing first leaves the key with only the new value.
                    settings.Remove(keyValues[i]);
                    settings.Add(keyValues[i], keyValues[i + 1]);
                }
                action();
            }
            finally
            {
                // Restores in finally, so the settings come back even if the action throws.
                for (int i = 0; i < keyValues.Length; i += 2)
                {
                    settings.Remove(keyValues[i]);
                    if (old[i] != null) settings.Add(keyValues[i], old[i]);
                }
            }
        }

        public static string SiteFile(string relative)
        {
            return Path.Combine(Root, "WeChatWeb", "src", relative);
        }

        public static Reply Get(string url)
        {
            return Send("GET", url, null, null);
        }

        public static Reply Post(string url, string body, string contentType = "application/json")
        {
            return Send("POST", url, Encoding.UTF8.GetBytes(body), contentType);
        }

        public static Reply Send(string method, string url, byte[] body, string contentType)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.StartsWith("http") ? url : BaseUrl + url);
            request.Method = method;
            // Redirects are not followed, so tests can assert the 302 and its Location.
            request.AllowAutoRedirect = false;
            request.Timeout = 60000;
            if (body != null)
            {
                request.ContentType = contentType;
                using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // Error statuses arrive as a WebException; using its response lets tests assert on
                // 4xx and 5xx replies. Failures without a response still propagate.
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return new Reply { Status = (int)response.StatusCode, Body = sr.ReadToEnd(), Location = response.Headers["Location"] };
            }
        }

        /// <summary>替代服务收到的请求，最新在后</summary>
        public static JArray Received()
        {
            return JArray.Parse(Get(StandIn + "/_received").Body);
        }

        /// <summary>mark 之后收到的、路径(及 service)相符的请求</summary>
        public static JObject[] ReceivedSince(int mark, string path, string service = null)
        {
            // Skips the first mark requests, then keeps those whose path matches and, when service
            // is given, whose service query value matches too.
            return Received().Skip(mark).Cast<JObject>()
                .Where(r => (string)r["path"] == path && (service == null || (string)r["query"]["service"] == service)).ToArray();
        }

        public static JObject State()
        {
            return JObject.Parse(Get(StandIn + "/_state").Body);
        }

        /// <summary>替代服务收到的微信模板消息(发往 touser)</summary>
        public static JObject[] MessagesTo(string touser)
        {
            return State()["messages"].Cast<JObject>().Where(m => (string)m["message"]["touser"] == touser).ToArray();
        }

        /// <summary>
        /// Probes once a second. After the given number of probes return null, it returns one last
        /// probe, which may still be null.
        /// </summary>
        public static T WaitFor<T>(Func<T> probe, int seconds = 90) where T : class
        {
            for (int i = 0; i < seconds; i++)
            {
                T value = probe();
                if (value != null) return value;
                Thread.Sleep(1000);
            }
            return probe();
        }

        public static string Hex(byte[] bytes)
        {
            // Lower-case hex with no separators; callers upper-case it where a signature needs
            // that.
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }

        public static string Sha1(string s)
        {
            using (SHA1 sha = SHA1.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        public static string Md5(string s)
        {
            using (MD5 md5 = MD5.Create()) return Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }
    }
}
