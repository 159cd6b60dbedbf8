/*
 * Sets up log4net from the XML configuration once, holds a process-wide server flag, and strips
 * HTML tags from text.
 */
using System.Net;
using System.Text.RegularExpressions;
using log4net;
using log4net.Config;

namespace SelraNia.Common.Logging {
    public static class Log {
        static Log() {
            XmlConfigurator.Configure();
        }

        public static ILog GetLog() {
            return LogManager.GetLogger(typeof(Log));
        }
    }
}

namespace SelraNia.Common.Config {
    public static class GlobalSettings {
        public static bool IsServer { get; set; }
    }
}

namespace SelraNia.Server.Common.Helpers {
    public static class HtmlHelperAspose {
        public static string HtmlStripTags(string html) {
            // Tags are removed first and entities decoded after, so &lt;b&gt; survives as the text
            // <b>, while "<b>4</b>" becomes 4.
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
        }
    }
}
