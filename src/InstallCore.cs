/*
 * Reads and validates a pairing file, finds node.exe, and installs a bridge plugin with a trimmed
 * copy of the pairing. The install goes either into a chosen plugin folder or into a new folder
 * under blivechat's data/plugins. It can then ask the paired site whether the bridge is reporting.
 * The dictionary returned by ReadPairing is what Install, InstallBlivechat and Check all take, and
 * every lookup goes through Text, so absent keys read as "". The plugin DLL and main.js are copied
 * out of resources embedded in this assembly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace TorsaTec
{
    public static class InstallCore
    {
        /// <summary>
        /// Only these four keys are copied into written pairing files; any other key in the
        /// imported file is dropped.
        /// </summary>
        private static readonly string[] PairingKeys = { "site", "room", "source", "token" };
        public static string Text(Dictionary<string, object> d, string key)
        {
            // A null dictionary, a missing key or a null value all give "", so callers compare
            // against "" and never check for null. Other values are formatted invariantly; for
            // example, a JSON false comes back as "False".
            object v; return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }
        public static Dictionary<string, object> ReadPairing(string path)
        {
            Dictionary<string, object> p = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path)); Uri site;
            if (p == null || !Uri.TryCreate(Text(p, "site"), UriKind.Absolute, out site) || site.Scheme != Uri.UriSchemeHttps || Text(p, "room") == "" || Text(p, "source") == "")
                throw new InvalidDataException("配对文件需要包含有效的 HTTPS 网站、房号与来源。");
            return p;
        }
        // Looks on PATH, then in Program Files\nodejs; "" when node.exe is in neither.
        public static string FindNode()
        {
            // When PATH is unset this yields one empty entry, which the rooted check below skips;
            // Program Files\nodejs is always tried last.
            List<string> dirs = new List<string>((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs"));
            foreach (string d in dirs)
            {
                // Quotes are trimmed because PATH entries may be quoted. Relative entries are
                // skipped, and an entry with invalid path characters is swallowed so the search
                // moves on to the next one.
                try { string f = Path.Combine(d.Trim('"'), "node.exe"); if (Path.IsPathRooted(f) && File.Exists(f)) return Path.GetFullPath(f); } catch (Exception) { }
            }
            return "";
        }
        public static byte[] PluginBytes() { return Resource("LANRIRIXLiveBridge.dll"); }
        private static byte[] Resource(string name)
        {
            // Copies the whole embedded resource, looked up by its bare file name, into a new byte
            // array.
            using (Stream s = typeof(InstallCore).Assembly.GetManifestResourceStream(name)) using (MemoryStream m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }
        // Writes only the plugin and the pairing; other plugins and the pending records in dataDir stay.
        public static void Install(Dictionary<string, object> pairing, string folder, string dataDir, byte[] plugin)
        {
            // Throws before anything is written, so a wrong folder leaves neither the DLL nor the
            // pairing behind.
            if (!Directory.Exists(folder)) throw new InvalidOperationException("未找到所选插件文件夹。请在弹幕姬中点击“打开插件文件夹”，选择它显示的 Plugins 目录。");
            // Overwrites any existing DLL of the same name in place.
            File.WriteAllBytes(Path.Combine(folder, "LANRIRIXLiveBridge.dll"), plugin);
            WritePairing(pairing, dataDir);
        }
        // Returns the plugin folder that it creates under blivechat's data/plugins folder.
        public static string InstallBlivechat(Dictionary<string, object> pairing, string folder, string node)
        {
            if (!Directory.Exists(folder)) throw new InvalidOperationException("未找到所选文件夹。请选择 blivechat 安装目录内的 data/plugins 文件夹。");
            // Only existence is checked. The path is written quoted into the run command so that a
            // folder such as Program Files stays one argument.
            if (!File.Exists(node)) throw new InvalidOperationException("未找到 node.exe。请选择 Node.js 24 的 node.exe。");
            string dir = Path.Combine(folder, "lanririx-live-bridge");
            // WritePairing creates the plugin folder, so it must run before main.js and
            // plugin.json are written into it.
            WritePairing(pairing, dir);
            File.WriteAllBytes(Path.Combine(dir, "main.js"), Resource("main.js"));
            // Disabled at first: the success message tells the user to enable it in blivechat.
            Dictionary<string, object> plugin = new Dictionary<string, object> { { "name", "六青小站直播桥" }, { "version", "1.6.0" }, { "author", "六青小站" },
                { "description", "把直播间消息转发到配对的六青小站" }, { "run", "\"" + node + "\" main.js" }, { "enabled", false } };
            // Rewritten on every install, so reinstalling always leaves the plugin disabled again.
            File.WriteAllText(Path.Combine(dir, "plugin.json"), new JavaScriptSerializer().Serialize(plugin));
            return dir;
        }
        private static void WritePairing(Dictionary<string, object> pairing, string dir)
        {
            // Creating an existing folder is allowed, so reinstalling into the same folder works.
            Directory.CreateDirectory(dir);
            Dictionary<string, object> p = new Dictionary<string, object>();
            // Keys missing from the input are written as "", so the file always holds all four
            // keys.
            foreach (string k in PairingKeys) p[k] = Text(pairing, k);
            File.WriteAllText(Path.Combine(dir, "lanririx-pairing.json"), new JavaScriptSerializer().Serialize(p));
        }
        // HTTP failures arrive as WebException; a reply for another room or source throws InvalidDataException.
        public static Dictionary<string, object> Check(Dictionary<string, object> pairing)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Text(pairing, "site").TrimEnd('/') + "/api/live-bridge/setup-check");
            // An empty token still sends the header, as "Bearer " with nothing after it.
            req.Headers[HttpRequestHeader.Authorization] = "Bearer " + Text(pairing, "token");
            using (WebResponse resp = req.GetResponse()) using (StreamReader r = new StreamReader(resp.GetResponseStream()))
            {
                Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                // The reply must repeat the pairing's room and source as text, so a token answered
                // for another pairing throws instead of passing as success.
                if (Text(d, "room") != Text(pairing, "room") || Text(d, "source") != Text(pairing, "source")) throw new InvalidDataException("网站返回的配对信息不匹配。");
                return d;
            }
        }
    }
}
