/*
 * Tests pairing import and both install paths against fresh temporary folders. Each test checks
 * what an install writes and what it leaves untouched. PairingFile is also used by CheckTests and
 * Site. It writes a pairing whose source is always danmakuji into a new folder of its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using TorsaTec;
using Xunit;

public class InstallTests
{
    /// <summary>
    /// A GUID name gives every call a new, empty folder, so no two tests share files.
    /// </summary>
    internal static string Temp() { string d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
    internal static string PairingFile(string site, string room, string token = "t1")
    {
        string f = Path.Combine(Temp(), "lanririx-pairing.json");
        // The JSON is built by concatenation, so site, room and token must contain no quotes or
        // backslashes.
        File.WriteAllText(f, "{\"site\":\"" + site + "\",\"room\":\"" + room + "\",\"source\":\"danmakuji\",\"token\":\"" + token + "\"}");
        return f;
    }
    /// <summary>
    /// Reads a JSON file in dir back into a dictionary; by default that file is the pairing.
    /// </summary>
    static Dictionary<string, object> Json(string dir, string name = "lanririx-pairing.json") { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dir, name))); }

    [Fact]
    public void ImportReadsThePairingAndRejectsAnInvalidOne()
    {
        Dictionary<string, object> p = InstallCore.ReadPairing(PairingFile("https://site.example", "350353"));
        Assert.Equal(new[] { "https://site.example", "350353", "danmakuji" }, new[] { "site", "room", "source" }.Select(k => InstallCore.Text(p, k)));
        Assert.Equal("", InstallCore.Text(p, "missing"));
        // An http site and, on the next line, an empty room must both be rejected on import.
        Assert.ThrowsAny<Exception>(() => InstallCore.ReadPairing(PairingFile("http://site.example", "350353")));
        Assert.ThrowsAny<Exception>(() => InstallCore.ReadPairing(PairingFile("https://site.example", "")));
    }

    [Fact]
    public void DanmakujiInstallWritesPluginAndPairingAndKeepsOtherFiles()
    {
        Dictionary<string, object> p = InstallCore.ReadPairing(PairingFile("https://site.example", "350353"));
        string plugins = Temp(), data = Temp();
        // This file stands in for a pending record that Install must not overwrite or delete.
        File.WriteAllText(Path.Combine(data, "pending.json"), "[1]");
        InstallCore.Install(p, plugins, data, InstallCore.PluginBytes());
        Assert.Equal(InstallCore.PluginBytes(), File.ReadAllBytes(Path.Combine(plugins, "LANRIRIXLiveBridge.dll")));
        Assert.NotEmpty(InstallCore.PluginBytes());
        // The pairing lands in the data folder, not in the plugins folder, with the token carried
        // over.
        Assert.Equal("t1", InstallCore.Text(Json(data), "token"));
        Assert.Equal("[1]", File.ReadAllText(Path.Combine(data, "pending.json")));
        // A plugins folder that does not exist throws before any file is written.
        Assert.Throws<InvalidOperationException>(() => InstallCore.Install(p, Path.Combine(plugins, "none"), data, new byte[1]));
    }

    [Fact]
    public void BlivechatInstallWritesPluginFolderAndRefusesMissingPaths()
    {
        Dictionary<string, object> p = InstallCore.ReadPairing(PairingFile("https://site.example", "350353"));
        // The node path contains a space ("Program Files"), so the test also covers quoting in the
        // run command.
        string plugins = Temp(), node = Path.Combine(Temp(), "Program Files", "node.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(node)); File.WriteAllText(node, "");
        string dir = InstallCore.InstallBlivechat(p, plugins, node);
        // The returned plugin folder sits directly inside the chosen plugins folder.
        Assert.Equal(plugins, Path.GetDirectoryName(dir));
        Dictionary<string, object> plugin = Json(dir, "plugin.json");
        Assert.StartsWith("\"" + node + "\" ", InstallCore.Text(plugin, "run"));
        // The serializer reads enabled back as a boolean, which Text renders as "False".
        Assert.Equal("False", InstallCore.Text(plugin, "enabled"));
        Assert.True(File.Exists(Path.Combine(dir, "main.js")));
        Assert.Equal("350353", InstallCore.Text(Json(dir), "room"));
        // Directory.Exists("") is false, so an empty folder is refused like a missing one.
        Assert.Throws<InvalidOperationException>(() => InstallCore.InstallBlivechat(p, "", node));
        Assert.Throws<InvalidOperationException>(() => InstallCore.InstallBlivechat(p, plugins, node + ".missing"));
    }
}
