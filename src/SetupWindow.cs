/*
 * Runs a Windows Forms installer that pairs a chat source with the site described by an imported
 * pairing JSON. Import loads that file through InstallCore.ReadPairing into the shared pairing
 * field and selects the matching source. UpdateSource then recomputes which controls are enabled
 * and what the help text says. Install hands the pairing and chosen folder to InstallCore's
 * blivechat or danmakuji installer. Check calls InstallCore.Check on a worker thread and maps the
 * outcome, including HTTP status codes, to a message in the result label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace TorsaTec
{
    public sealed class SetupWindow : Form
    {
        /// <summary>
        /// Stays null until an import succeeds. While null, Install and Check return at once and
        /// UpdateSource keeps both buttons disabled. OpenPage reads its "site" entry when it is
        /// set.
        /// </summary>
        private Dictionary<string, object> pairing;
        /// <summary>
        /// A MaximumSize height of 0 with AutoSize makes the label wrap at 680 pixels and grow
        /// downward instead of widening the form.
        /// </summary>
        private static Label LabelText(string text)
        {
            return new Label { Text = text, AutoSize = true, MaximumSize = new Size(680, 0), Margin = new Padding(0, 10, 0, 6) };
        }
        private static void StyleButton(Button button, string text)
        {
            button.Text = text; button.AutoSize = true; button.MinimumSize = new Size(140, 42);
            button.Margin = new Padding(0, 4, 12, 8); button.FlatStyle = FlatStyle.System;
        }
        private readonly Label info = new Label();
        private readonly Label result = new Label(), help = new Label();
        private readonly TextBox folder = new TextBox(), nodePath = new TextBox();
        private readonly FlowLayoutPanel nodeRow = new FlowLayoutPanel();
        /// <summary>
        /// Remembers one folder per installable source, so switching between danmakuji (index 0)
        /// and blivechat (index 1) restores what was typed for each.
        /// </summary>
        private string danmakujiFolder = "", blivechatFolder = "";
        /// <summary>
        /// SelectedIndexChanged fires after the index has already changed, so this keeps the old
        /// index to know whose folder to save.
        /// </summary>
        private int previousSource = 0;
        private readonly Button install = new Button(), check = new Button(), import = new Button(), page = new Button(), choose = new Button();
        private readonly ComboBox source = new ComboBox();
        /// <summary>
        /// Used only by the danmakuji install path, as the per-user local data directory passed to
        /// InstallCore.Install.
        /// </summary>
        private readonly string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRIRIXLiveBridge", "danmakuji");
        public SetupWindow()
        {
            Text = "六青直播桥安装向导 · 1.6"; Font = new Font("Microsoft YaHei UI", 10F);
            BackColor = Color.FromArgb(244, 249, 255); ClientSize = new Size(740, 690); MinimumSize = new Size(600, 520);
            StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
            FlowLayoutPanel p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(26) };
            Controls.Add(p);
            Label title = LabelText("把直播间接到六青的小站");
            title.Font = new Font(Font.FontFamily, 19F, FontStyle.Bold); p.Controls.Add(title);
            p.Controls.Add(LabelText("导入配对文件完成安装，无需填写 B站密码或 Cookie。blivechat 需已有 Node.js 24。"));
            p.Controls.Add(LabelText("1  选择接入方式"));
            source.DropDownStyle = ComboBoxStyle.DropDownList; source.Width = 650;
            source.Items.AddRange(new object[] { "B站弹幕姬 · 自动安装配对（可与咩播同时使用）", "blivechat · 自动安装配对（需 Node.js 24）", "彗星号 · 待工坊作者接入（暂不可用）", "咩播 · 直接转发暂未验证" });
            source.SelectedIndex = 0;
            // For example, switching from 0 to 1 stores the folder box under danmakujiFolder, then
            // loads blivechatFolder, which starts empty. Indexes 2 and 3 are never saved and show
            // the danmakuji folder.
            source.SelectedIndexChanged += delegate {
                if (previousSource == 0) danmakujiFolder = folder.Text; else if (previousSource == 1) blivechatFolder = folder.Text;
                folder.Text = source.SelectedIndex == 1 ? blivechatFolder : danmakujiFolder;
                previousSource = source.SelectedIndex;
                UpdateSource();
            };
            p.Controls.Add(source);
            help.AutoSize = true; help.MaximumSize = new Size(650, 0); help.Margin = new Padding(0, 10, 0, 12);
            p.Controls.Add(help);
            p.Controls.Add(LabelText("2  导入网站下载的 lanririx-pairing.json"));
            StyleButton(import, "选择配对文件"); import.Click += delegate { Import(); }; p.Controls.Add(import);
            info.AutoSize = true; info.MaximumSize = new Size(650, 0); info.Text = "未导入配对文件";
            p.Controls.Add(info);
            p.Controls.Add(LabelText("3  安装与检查"));
            folder.Width = 650; folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "弹幕姬", "Plugins"); p.Controls.Add(folder);
            // Seeds the danmakuji slot with the default Plugins path so switching away and back
            // restores it.
            danmakujiFolder = folder.Text;
            // The node.exe path starts with whatever InstallCore.FindNode returns and can be
            // overridden through the picker below.
            nodeRow.AutoSize = true; nodeRow.MaximumSize = new Size(670, 0); nodePath.Width = 430; nodePath.Text = InstallCore.FindNode();
            Button chooseNode = new Button(); StyleButton(chooseNode, "选择 node.exe"); chooseNode.Click += delegate {
                using(OpenFileDialog d=new OpenFileDialog()){d.Title="选择 Node.js 24 的 node.exe";d.Filter="Node.js (node.exe)|node.exe"; if(d.ShowDialog()==DialogResult.OK)nodePath.Text=d.FileName;}
            };
            nodeRow.Controls.Add(LabelText("Node.js 24 路径")); nodeRow.Controls.Add(nodePath); nodeRow.Controls.Add(chooseNode); p.Controls.Add(nodeRow);
            FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(670, 0) };
            StyleButton(choose, "更换插件文件夹");
            choose.Click += delegate {
                using (FolderBrowserDialog d = new FolderBrowserDialog()) { d.Description = source.SelectedIndex == 1 ? "选择 blivechat 安装目录内的 data/plugins 文件夹" : "选择弹幕姬中“打开插件文件夹”显示的 Plugins 目录"; d.SelectedPath = folder.Text; if (d.ShowDialog() == DialogResult.OK) folder.Text = d.SelectedPath; }
            };
            StyleButton(install, "安装并完成配对"); install.Click += delegate { Install(); };
            StyleButton(check, "检查网站连接"); check.Click += async delegate { await Check(); };
            actions.Controls.AddRange(new Control[] { choose, install, check }); p.Controls.Add(actions);
            StyleButton(page, "打开配对下载页"); page.Click += delegate { OpenPage(); }; p.Controls.Add(page);
            result.AutoSize = true; result.MaximumSize = new Size(650, 0); result.Margin = new Padding(0, 12, 0, 10); result.ForeColor = Color.FromArgb(35, 70, 110); p.Controls.Add(result);
            p.Controls.Add(LabelText("配对后仍需保持弹幕来源运行。检查连接不会发送模拟礼物或改变游戏计数。"));
            // SelectedIndex was set to 0 before the handler was attached, so no change event ran.
            // This call gives the initial help text and button states.
            UpdateSource();
        }
        private void UpdateSource() {
            bool danmakuji = source.SelectedIndex == 0; bool blive = source.SelectedIndex == 1;
            folder.Enabled = choose.Enabled = danmakuji || blive; nodeRow.Visible = blive;
            // Install is enabled only when the selection matches the pairing's source. A
            // "blivechat" pairing with index 0 selected leaves it disabled, and indexes 2 and 3
            // never enable it.
            install.Enabled = pairing != null && ((danmakuji && InstallCore.Text(pairing, "source") == "danmakuji") || (blive && InstallCore.Text(pairing, "source") == "blivechat"));
            check.Enabled = pairing != null;
            choose.Text = blive ? "选择 data/plugins" : "更换插件文件夹";
            page.Text = source.SelectedIndex == 2 ? "打开彗星号接入页" : "打开配对下载页";
            help.Text = danmakuji ? "先关闭弹幕姬，再点击安装。安装后重启弹幕姬、启用“六青小站直播桥”，连接配对房号。咩播可以继续用于看弹幕、美化和推流。"
                : blive ? "先在网站选择 blivechat 来源并下载配对文件。关闭 blivechat，选择它的 data/plugins 目录和 Node.js 24，安装后重启、启用“六青小站直播桥”，开启“通过服务器转发消息”并连接同一房号。"
                : source.SelectedIndex == 2 ? "当前账号只能使用现成插件，需创意工坊作者先接入并发布转发插件。尚未完成平台实机验证；普通浏览器源不能直接接收彗星号事件。"
                : "暂未核实咩播提供可用于本游戏的礼物转发接口。可保留咩播，使用弹幕姬作为独立消息来源；不要填写咩播密钥或 OBS 链接。";
        }

        private void Import()
        {
            using(OpenFileDialog f=new OpenFileDialog()){f.Title="选择小站下载的配对文件";f.Filter="网站配对文件 (*.json)|*.json";
                if(f.ShowDialog()!=DialogResult.OK)return;
                try{
                    Dictionary<string,object> p=InstallCore.ReadPairing(f.FileName);
                    // Assigned only after ReadPairing returns without throwing, so a failed import
                    // keeps any earlier pairing in place.
                    pairing=p;
                    info.Text="网站：" + InstallCore.Text(p,"site") + "\n房号：" + InstallCore.Text(p,"room") + " · 来源：" + InstallCore.Text(p,"source");
                    // Any source other than "blivechat" or "huixinghao" maps to index 0. A real
                    // index change runs the handler, which saves the folder and refreshes the
                    // controls.
                    source.SelectedIndex=InstallCore.Text(p,"source")=="blivechat"?1:InstallCore.Text(p,"source")=="huixinghao"?2:0;
                    // Needed when the index does not change, since no event fires then and the
                    // install state must still reflect the new pairing.
                    UpdateSource();
                    result.Text="已读取配对信息并选择对应来源。令牌不会显示在界面中。";
                }catch(Exception){result.Text="文件导入失败。请选择网站生成的配对 JSON，文件需要包含有效的 HTTPS 网站、房号与来源。";}
            }
        }
        /// <summary>
        /// Index 1 uses the blivechat installer with the Node.js path. Every other index falls
        /// through to the danmakuji installer, although the button is enabled only for 0 or 1.
        /// </summary>
        private void Install(){
            if(pairing==null)return;
            try{
                if(source.SelectedIndex==1){
                    string r=InstallCore.InstallBlivechat(pairing,folder.Text,nodePath.Text);
                    result.Text="blivechat 安装和配对已完成！\n重启 blivechat → 启用“六青小站直播桥” → 开启“通过服务器转发消息” → 连接房间 "+InstallCore.Text(pairing,"room") + "。\n安装目录：" + r;return;
                }
                InstallCore.Install(pairing, folder.Text, dataDir, InstallCore.PluginBytes());
                result.Text = "安装和配对已完成！\n请重启弹幕姬 → 启用“六青小站直播桥” → 连接房间 " + InstallCore.Text(pairing, "room") + "。\n然后点击“检查网站连接”，发送一条普通弹幕验证。无需再次在插件里导入。";
            }catch(IOException){result.Text="安装未完成：请先退出所选弹幕软件，再点击安装；确认文件夹可写。原有待发记录未清除。";}
            catch(UnauthorizedAccessException){result.Text="当前文件夹无写入权限。请选择所选弹幕软件的实际插件目录。";}
            catch(InvalidOperationException ex){result.Text=ex.Message;}
            catch(Exception){result.Text="安装未完成，请检查 Plugins 目录和本机配对数据。未改动其他插件；请保留原数据并联系站长。";}
        }
        private async System.Threading.Tasks.Task Check(){
            if(pairing==null)return;
            // Import and install stay disabled while the request is in flight, so the pairing
            // cannot change mid-check.
            check.Enabled=false; import.Enabled=false; install.Enabled=false; result.Text = "正在检查配对和网站连接…";
            try{
                Dictionary<string,object> r=await System.Threading.Tasks.Task.Run(RunCheck);
                // Counts as connected only when the "connected" value's text is exactly "True".
                // Anything else shows the waiting message.
                bool ok=InstallCore.Text(r,"connected")=="True";
                result.Text=ok ? "配对有效，转发端正在工作。请再发一条普通弹幕，确认小游戏和后台都能看到。" : "网站可达，配对有效，正在等待转发。请启用插件并连接房间 " + InstallCore.Text(pairing,"room") + "。";
            }catch(WebException ex){
                // Failures with no HTTP response, such as DNS, TLS or timeout errors, give code 0
                // and fall to the generic network message.
                HttpWebResponse resp=ex.Response as HttpWebResponse;int code=resp==null?0:(int)resp.StatusCode;
                result.Text = code==401 ? "配对已失效：请在网站重新生成并导入文件。" : code==404 ? "网站尚未更新到支持安装向导诊断的版本，请先由站长更新网站。" : "暂时无法连接网站，请检查网络、网站证书和服务状态；本机配对保留。";
                if(resp!=null)resp.Dispose();
            }catch(Exception){result.Text = "网站返回的配对信息不匹配，请在网站重新生成并导入。";}
            finally{ import.Enabled=true; UpdateSource(); }
        }
        private void OpenPage(){
            // Without a pairing, the page link falls back to a fixed domain.
            string domain=pairing==null?"https://liveboard.example":InstallCore.Text(pairing,"site");
            // Index 2 opens the huixinghao page. Every other source opens index.html.
            string url=domain+"/tools/board-350353/"+(source.SelectedIndex==2?"huixinghao.html":"index.html");
            try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch(Exception){result.Text="未能打开浏览器，请手动访问："+url;}
        }
        /// <summary>
        /// Runs on a thread-pool thread through Task.Run and reads the pairing field, which Check
        /// keeps unchanged by disabling import.
        /// </summary>
        private Dictionary<string,object> RunCheck() { return InstallCore.Check(pairing); }
    }
    internal static class Program
    {
        /// <summary>
        /// Windows Forms and its common file and folder dialogs require a single-threaded apartment
        /// on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new SetupWindow());}
    }
}
