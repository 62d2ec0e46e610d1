/*
 * Builds SetupWindow and finds its controls by type and caption to check three things: the state
 * before any pairing is imported, each source keeping its own folder, and the page buttons.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TorsaTec;
using Xunit;

// Builds the real window; needs a display (xvfb-run).
public class WindowTests
{
    /// <summary>
    /// Flattens the control tree depth-first, each control before its children.
    /// </summary>
    static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }
    /// <summary>
    /// A null text takes the first control of that type in tree order; First throws when nothing
    /// matches.
    /// </summary>
    static T Find<T>(Form w, string text) where T : Control { return All(w).OfType<T>().First(c => text == null || c.Text == text); }

    [Fact]
    public void WindowStartsWithoutPairing()
    {
        using (SetupWindow w = new SetupWindow())
        {
            w.Show(); Application.DoEvents();
            Assert.True(Find<Label>(w, "未导入配对文件").Visible);
            Assert.False(Find<Button>(w, "安装并完成配对").Enabled);
            Assert.False(Find<Button>(w, "检查网站连接").Enabled);
        }
    }

    [Fact]
    public void SourceSwitchKeepsEachFolder()
    {
        using (SetupWindow w = new SetupWindow())
        {
            ComboBox source = Find<ComboBox>(w, null); TextBox folder = Find<TextBox>(w, null);
            string danmakuji = folder.Text;
            // The second source starts with an empty folder, and switching back restores the first
            // source's folder text.
            source.SelectedIndex = 1; Assert.Equal("", folder.Text);
            folder.Text = "/blivechat/data/plugins";
            source.SelectedIndex = 0; Assert.Equal(danmakuji, folder.Text);
            source.SelectedIndex = 1; Assert.Equal("/blivechat/data/plugins", folder.Text);
        }
    }

    // Mono opens no browser, so the window shows the page's address instead.
    [Fact]
    public void PageButtonOpensThePairingPage()
    {
        using (SetupWindow w = new SetupWindow())
        {
            w.Show(); Find<Button>(w, "打开配对下载页").PerformClick();
            Assert.Contains(All(w).OfType<Label>(), l => l.Text.EndsWith("：https://liveboard.example/tools/board-350353/index.html"));
            // The third source shows its own page button, which gives an address on the same board
            // path but with a different page.
            Find<ComboBox>(w, null).SelectedIndex = 2; Find<Button>(w, "打开彗星号接入页").PerformClick();
            Assert.Contains(All(w).OfType<Label>(), l => l.Text.EndsWith("/tools/board-350353/huixinghao.html"));
        }
    }
}
