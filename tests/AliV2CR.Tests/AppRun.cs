/*
 * Runs the program as the cashier system does: the exe and its libraries in a folder of their own,
 * the input INI beside them, the argument string on the command line, and the result INI read back
 * once it exits. The display comes from the test command (xvfb-run); xdotool plays the cashier at
 * the keyboard and the touch screen. All tests share one stand-in payment server and one display,
 * so they run one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using AliV2CR;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AliV2CR.Tests
{
    public sealed class PayServerFixture : IDisposable
    {
        readonly Process server;

        public PayServerFixture()
        {
            server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppRun.BinDir, "PayServer.exe") + "\"") { UseShellExecute = false });
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", GParam.serverPort).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("the stand-in payment server did not start");
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<PayServerFixture>
    {
    }

    public sealed class AppRun : IDisposable
    {
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        public const string Args2014 = "M1[sp]K1[sp]12.50[sp]127.0.0.1";
        static int seq = 0;

        public readonly string Dir;
        public readonly Dictionary<string, string> Ini = new Dictionary<string, string>();
        Process proc;

        /// <summary>
        /// A folder with the program and an input INI of every required key for interface_type;
        /// each "key=value" replaces the default, and "key=" drops it. flow_no is new each run.
        /// </summary>
        public AppRun(int interfaceType, params string[] keys)
        {
            Dir = Path.Combine(Path.GetTempPath(), "aliv2cr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            foreach (string f in Directory.GetFiles(BinDir))
            {
                if (f.EndsWith(".dll") || Path.GetFileName(f) == "AliV2CR.exe")
                {
                    File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
                }
            }
            Ini["interface_type"] = interfaceType.ToString();
            Ini["sell_way"] = "A";
            Ini["app_name"] = "POS";
            Ini["app_ver"] = "1.0";
            Ini["trade_name"] = "test";
            Ini["softdog_id"] = "12345678";
            Ini["branch_no"] = "0012";
            Ini["flow_no"] = DateTime.Now.ToString("HHmmssfff") + Interlocked.Increment(ref seq);
            foreach (string kv in keys)
            {
                string[] p = kv.Split(new[] { '=' }, 2);
                if (p[1] == "")
                    Ini.Remove(p[0]);
                else
                    Ini[p[0]] = p[1];
            }
        }

        public string PathOf(string name)
        {
            return Path.Combine(Dir, name);
        }

        public AppRun Start(string args = Args2014)
        {
            foreach (KeyValuePair<string, string> kv in Ini)
            {
                SIIniFile.SetLocalSysParam(GParam.IniSectionName, kv.Key, kv.Value, PathOf(GParam.InputIniName));
            }
            proc = Process.Start(new ProcessStartInfo("mono", "\"" + PathOf("AliV2CR.exe") + "\" " + args) { UseShellExecute = false, WorkingDirectory = Dir });
            return this;
        }

        /// <summary>
        /// Waits for the program to end and returns its result INI values (empty when it wrote no
        /// result file).
        /// </summary>
        public Dictionary<string, string> Result()
        {
            Assert.True(proc.WaitForExit(60000), "the program did not exit");
            Assert.Equal(0, proc.ExitCode);
            Dictionary<string, string> r = new Dictionary<string, string>();
            if (File.Exists(PathOf(GParam.ResultIniName)))
            {
                foreach (string line in File.ReadAllLines(PathOf(GParam.ResultIniName)))
                {
                    string[] p = line.Split(new[] { '=' }, 2);
                    if (p.Length == 2)
                        r[p[0]] = p[1];
                }
            }
            return r;
        }

        public string Log()
        {
            return File.Exists(PathOf("AliV2CR.log")) ? File.ReadAllText(PathOf("AliV2CR.log")) : "";
        }

        public bool Running()
        {
            return !proc.HasExited;
        }

        /// <summary>
        /// Waits for a window of this program whose title matches titleRegex (the main form's
        /// title holds the version; message boxes are titled AliV2CR), gives it the focus and
        /// sends it the xdotool keys.
        /// </summary>
        public AppRun Keys(string titleRegex, params string[] keys)
        {
            Xdo("windowfocus --sync " + Window(titleRegex));
            foreach (string k in keys)
            {
                Xdo(k);
            }
            return this;
        }

        public AppRun Scan(string code)
        {
            return Keys(MainTitle, "type --delay 20 " + code, "key Return");
        }

        /// <summary>
        /// The cashier taps the code box, at its place in the designer scaled to the window. Under
        /// Xvfb there is no window manager to give the keyboard back to the main form when a
        /// dialog closes; the tap does.
        /// </summary>
        public AppRun TapCodeBox()
        {
            string win = Window(MainTitle);
            double scale = Width(win) / 358.0;
            Xdo("mousemove --window " + win + " " + (int)(160 * scale) + " " + (int)(96 * scale) + " click 1");
            return this;
        }

        public static readonly string MainTitle = FrmMain.GetAppVer();

        public static string Window(string titleRegex)
        {
            string win = Xdo("search --sync --onlyvisible --name " + titleRegex).Split('\n')[0];
            Thread.Sleep(500);
            return win;
        }

        public static int Width(string win)
        {
            foreach (string line in Xdo("getwindowgeometry --shell " + win).Split('\n'))
            {
                if (line.StartsWith("WIDTH="))
                    return int.Parse(line.Substring(6));
            }
            throw new InvalidOperationException("no width for window " + win);
        }

        public static string Xdo(string args)
        {
            Process x = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
            bool done = x.WaitForExit(30000);
            if (!done)
            {
                x.Kill();
            }
            Assert.True(done, "xdotool " + args);
            return x.StandardOutput.ReadToEnd().Trim();
        }

        public void Dispose()
        {
            if (proc != null && !proc.HasExited)
            {
                proc.Kill();
            }
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
