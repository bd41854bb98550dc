/*
 * Downloads an installer executable into the temp folder, showing a progress bar, then launches it
 * and ends the process. The constructor builds the dialog and starts Work on a background thread
 * once the form has loaded. Work runs the network steps synchronously on that thread and sends
 * every control update through Ui. The success, cancel and error paths each call Environment.Exit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace ZentaTro
{
    class SetupForm : Form
    {
        private readonly Label lbl;
        private readonly ProgressBar bar;
        private readonly Label pct;
        private readonly Button cancel;
        private readonly WebClient wc = new WebClient();
        /// <summary>
        /// ver stays empty if the version request fails. That selects the latest/setup.exe URL and
        /// the "latest" temp file name.
        /// </summary>
        private string tmpFile = "";
        private string ver = "";

        public SetupForm()
        {
            Text = "星河 3D客户端 - 在线安装";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(430, 168);
            BackColor = Color.White;
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }

            lbl = new Label(); lbl.Text = "正在获取安装信息…"; lbl.SetBounds(24, 22, 384, 24);
            lbl.Font = new Font("Microsoft YaHei UI", 9.5f); lbl.ForeColor = Color.FromArgb(51, 51, 51);
            bar = new ProgressBar(); bar.SetBounds(24, 56, 384, 18); bar.Style = ProgressBarStyle.Marquee;
            pct = new Label(); pct.Text = ""; pct.SetBounds(24, 80, 384, 20);
            pct.Font = new Font("Microsoft YaHei UI", 8.5f); pct.ForeColor = Color.FromArgb(120, 120, 120);
            cancel = new Button(); cancel.Text = "取消"; cancel.SetBounds(332, 118, 76, 28);
            // Aborts any download in progress and ends the process with code 0 at once, without
            // waiting for Work to unwind.
            cancel.Click += delegate {
                try { wc.CancelAsync(); } catch (Exception) { }
                Environment.Exit(0);
            };
            cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            Controls.Add(lbl); Controls.Add(bar); Controls.Add(pct); Controls.Add(cancel);

            // 窗口加载完成后再启动后台线程（避免句柄竞态）
            this.Load += delegate {
                new Thread(Work).Start();
            };
        }

        /// <summary>
        /// Queues the action on the UI thread with BeginInvoke, so the worker never waits for it.
        /// If the form is disposed or the call throws, the update is dropped.
        /// </summary>
        private void Ui(Action a)
        {
            try { if (!this.IsDisposed) { this.BeginInvoke(a); } } catch (Exception) { }
        }

        private void Work()
        {
            try
            {
                Program.Log("start");
                // 下载站地址（HH_ONLINE_BASE_URL 可指向别处）
                string site = Environment.GetEnvironmentVariable("HH_ONLINE_BASE_URL");
                if (string.IsNullOrEmpty(site)) site = "https://downloads.example/dl/client";
                // 1) 取最新版本号
                try
                {
                    // This separate client only fetches the version. A failure here is logged and
                    // leaves ver empty, and the download still goes ahead.
                    WebClient v = new WebClient();
                    v.Headers.Add("Cache-Control", "no-cache");
                    ver = v.DownloadString(site + "/latest/version.txt").Trim();
                    Program.Log("version=" + ver);
                }
                catch (Exception ex) { Program.Log("version fail: " + ex.Message); }

                // 2) 确定下载地址
                string test = Environment.GetEnvironmentVariable("HH_ONLINE_TEST_URL");
                // For example, ver "1.2.3" gives site + "/drarovan-3d-client-setup-1.2.3.exe". A
                // non-empty HH_ONLINE_TEST_URL overrides both choices.
                string url = !string.IsNullOrEmpty(test) ? test :
                             (ver.Length > 0 ? site + "/drarovan-3d-client-setup-" + ver + ".exe"
                                              : site + "/latest/setup.exe");
                Program.Log("url=" + url);
                Ui(delegate {
                    lbl.Text = (ver.Length > 0 ? "正在下载安装程序 v" + ver + "（约 152MB）…" : "正在下载安装程序（约 152MB）…");
                    bar.Style = ProgressBarStyle.Continuous; bar.Minimum = 0; bar.Maximum = 100; bar.Value = 0;
                });

                // 3) 下载
                tmpFile = Path.Combine(Path.GetTempPath(), "drarovan-3d-client-setup-" + (ver.Length > 0 ? ver : "latest") + ".exe");
                wc.Headers.Add("Cache-Control", "no-cache");
                wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e) {
                    Ui(delegate {
                        // The clamp keeps the bar's Value in its 0–100 range. In the text,
                        // 52428800 bytes received shows as 50.0 MB.
                        bar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                        pct.Text = string.Format("{0:0.0} MB / {1:0.0} MB  ({2}%)",
                            e.BytesReceived / 1048576.0, e.TotalBytesToReceive / 1048576.0, e.ProgressPercentage);
                    });
                };
                // Blocks the worker until the whole file has been written. A download error
                // surfaces as an exception handled by the catch below.
                wc.DownloadFileTaskAsync(url, tmpFile).GetAwaiter().GetResult();
                Program.Log("downloaded " + tmpFile);

                // 4) 自动化验证：只下载不启动
                if (Environment.GetEnvironmentVariable("HH_ONLINE_TEST_NORUN") == "1")
                {
                    Program.Log("test mode: not running");
                    Environment.Exit(0);
                }

                // 5) 启动安装程序，然后退出（安装程序会从这时开始安装）
                Ui(delegate { lbl.Text = "下载完成，正在启动安装程序…"; pct.Text = ""; });
                Thread.Sleep(300);
                // UseShellExecute hands the path to the shell, which starts the installer as its
                // own process.
                Process.Start(new ProcessStartInfo(tmpFile) { UseShellExecute = true });
                Program.Log("launched setup; exiting");
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Program.Log("error: " + ex.Message);
                // The warning is shown on the UI thread, and the process exits only after the user
                // dismisses it.
                Ui(delegate {
                    MessageBox.Show("在线安装失败：" + ex.Message + "\r\n\r\n可前往 https://www.client-site.example/client 下载完整安装包。", "星河 3D客户端", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Environment.Exit(0);
                });
            }
        }
    }
}
