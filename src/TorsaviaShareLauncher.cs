/*
 * Starts the pet executable for the version named in the current-version file, passing the
 * launcher folder through an environment variable. With --updated, it polls a status JSON for
 * about 90 seconds; if the new process exits before reporting ready, the previous version is saved
 * as current and started instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class TorsaviaShareLauncher {
    /// <summary>
    /// Allows only three numeric parts of 1 to 5 digits, e.g. "1.20.3", which also keeps path
    /// separators out of the folder name built in Start.
    /// </summary>
    private static readonly Regex VersionPattern = new Regex(@"^\d{1,5}\.\d{1,5}\.\d{1,5}$");

    private static string ReadVersion(string root, string name) {
        string v = File.ReadAllText(Path.Combine(root, name)).Trim();
        if (!VersionPattern.IsMatch(v)) throw new Exception("版本信息不正确，请重新解压完整下载包。");
        return v;
    }

    private static Process Start(string root, string version, bool qa) {
        string folder = Path.Combine(root, "版本", version);
        string exe = Path.Combine(folder, "运行时", "Reiya桌宠.exe");
        if (!File.Exists(exe)) throw new Exception("找不到完整的桌宠程序，请先解压整个下载包。");
        ProcessStartInfo info = new ProcessStartInfo(exe, qa ? "--qa" : "");
        info.WorkingDirectory = folder;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.EnvironmentVariables["TORSAVIA_SHARE_HOME"] = root;
        return Process.Start(info);
    }

    [STAThread]
    private static void Main(string[] args) {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        bool qa = Array.IndexOf(args, "--qa") >= 0;
        try {
            string version = ReadVersion(root, "当前版本.txt");
            Process process = Start(root, version, qa);
            bool updated = Array.IndexOf(args, "--updated") >= 0;
            if (!updated) return;
            JavaScriptSerializer json = new JavaScriptSerializer();
            bool ready = false;
            // 180 polls at 500 ms each is about 90 seconds. A missing or half-written file or a
            // missing key throws, and the poll is retried.
            for (int i = 0; i < 180; i++) {
                Thread.Sleep(500);
                try {
                    string statusPath = Path.Combine(root, "用户数据", "运行状态.json");
                    var status = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(statusPath));
                    // Matching the pid and version keeps a status file from an earlier run from
                    // counting as ready.
                    if (Convert.ToInt32(status["pid"]) == process.Id && Convert.ToBoolean(status["ready"]) && Convert.ToString(status["appVersion"]) == version) { ready = true; break; }
                } catch { }
                if (process.HasExited) break;
            }
            if (ready) return;
            // A process that is still running but never reported ready is left alone, and no
            // rollback happens.
            if (!process.HasExited) return;
            string previous = ReadVersion(root, "上个版本.txt");
            File.WriteAllText(Path.Combine(root, "当前版本.txt"), previous + Environment.NewLine);
            Start(root, previous, qa);
        } catch (Exception ex) {
            if (!qa) MessageBox.Show("桌宠暂时没有启动。\n" + ex.Message, "Torsavia 桌宠");
        }
    }
}
