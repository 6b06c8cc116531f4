/*
 * One test a job, each run from the program's start against the stand-in payment server, then
 * the rules and error paths those jobs rest on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace AliV2CR.Tests
{
    /// <summary>
    /// Joining the "server" collection gives every test here the PayServerFixture. The payment
    /// server process is started once before the first test and killed after the last. Because the
    /// assembly turns off test parallelization, the tests take turns at that server and at the one
    /// display.
    /// </summary>
    [Collection("server")]
    public class JobTests
    {
        const string Code = "2851234567890123";
        const string NoServer = "M1[sp]K1[sp]12.50[sp]127.0.0.2";

        /// <summary>
        /// Creates a trade through the create-only job and returns its result.
        /// </summary>
        static Dictionary<string, string> CreateOnly(string amount)
        {
            // Interface type 6 with seed set to Code runs with no keyboard at all. Its order_no
            // feeds the refund, query, cancel and pending-sale tests, which need a trade the
            // server already holds.
            using (AppRun app = new AppRun(6, "seed=" + Code))
            {
                // The amount goes in as the third [sp]-separated field. Result asserts that the
                // program exits with code 0 within 60 seconds and only then reads the result INI.
                // The dictionary it returns is built from the file, so it outlives Dispose, which
                // deletes the folder.
                return app.Start("M1[sp]K1[sp]" + amount + "[sp]127.0.0.1").Result();
            }
        }

        [Fact]
        public void Sale_ByScannedCode()
        {
            using (AppRun app = new AppRun(0))
            {
                Dictionary<string, string> r = app.Start().Scan(Code).Result();
                Assert.Equal("1", r["tradeflag"]);
                Assert.Equal(Code, r["auth_code"]);
                Assert.NotEmpty(r["trade_no"]);
                // The prefix is the default softdog_id 12345678, then branch_no 0012, then this
                // run's flow_no, all written by AppRun. Changing any of those defaults changes the
                // order_no expected here.
                Assert.StartsWith("123456780012" + app.Ini["flow_no"], r["order_no"]);
                Assert.Equal("0", r["promotionAmount"]);
            }
        }

        [Fact]
        public void Sale_WaitingForBuyer_EndsPaid()
        {
            using (AppRun app = new AppRun(0))
            {
                // With 150 as the amount the sale does not end paid at once. The program has to
                // poll /jdpay/query, as the log shows, before trade_status 2 comes back. Once it
                // is paid, no pending-query file is left behind.
                Dictionary<string, string> r = app.Start("M1[sp]K1[sp]150[sp]127.0.0.1").Scan(Code).Result();
                Assert.Equal("1", r["tradeflag"]);
                Assert.Equal("2", r["trade_status"]);
                Assert.Contains("/jdpay/query", app.Log());
                Assert.False(File.Exists(app.PathOf(GParam.LastQueryOrderIni)));
            }
        }

        [Fact]
        public void EmptyAndRefusedCodes_KeepTheFormForAnotherScan()
        {
            using (AppRun app = new AppRun(0))
            {
                // The first Return is sent with an empty code box. Then "123" is scanned, which
                // the server refuses.
                app.Start().Keys(AppRun.MainTitle, "key Return").Scan("123");
                // The pause gives the program time to answer both entries before the test checks
                // that it still runs and has written no result file.
                System.Threading.Thread.Sleep(2000);
                Assert.True(app.Running());
                Assert.False(File.Exists(app.PathOf(GParam.ResultIniName)));
                // The empty code posted nothing; the refused one posted once.
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(app.Log(), "/jdpay/pay 通讯开始"));
                Assert.Contains("付款码无效", app.Log());
                // The tap gives the keyboard back to the main form after the error dialog. The
                // three BackSpaces clear the "123" left in the box, so only Code is scanned next.
                app.TapCodeBox().Keys(AppRun.MainTitle, "key BackSpace BackSpace BackSpace").Scan(Code);
                Assert.Equal("1", app.Result()["tradeflag"]);
            }
        }

        [Fact]
        public void Sale_ServerUnreachable_KeepsThePendingQuery()
        {
            using (AppRun app = new AppRun(0))
            {
                // The scan cannot reach the server. The tap restores focus, and Escape then ends
                // the run with tradeflag 0 while leaving the pending-query file in place.
                app.Start(NoServer).Scan(Code).TapCodeBox().Keys(AppRun.MainTitle, "key Escape");
                Assert.Equal("0", app.Result()["tradeflag"]);
                string pending = app.PathOf(GParam.LastQueryOrderIni);
                Assert.Equal(app.Ini["flow_no"], SIIniFile.GetLocalSysParam(GParam.IniSectionName, "flow_no", "", pending));
                // The stored amount is 12.50 as given in the arguments, and its order_no carries
                // the same softdog_id and branch_no prefix as a sale's.
                Assert.Equal("12.50", SIIniFile.GetLocalSysParam(GParam.IniSectionName, "amount", "", pending));
                Assert.StartsWith("123456780012", SIIniFile.GetLocalSysParam(GParam.IniSectionName, "order_no", "", pending));
            }
        }

        [Fact]
        public void PendingSale_AnsweredYes_EndsWithTheStoredOrder()
        {
            // The pending file is written before Start, so the program finds it at launch. It must
            // match this run's flow_no and the 150 amount for the program to ask about it instead
            // of dropping it.
            string order = CreateOnly("150")["order_no"];
            using (AppRun app = new AppRun(0))
            {
                string pending = app.PathOf(GParam.LastQueryOrderIni);
                SIIniFile.SetLocalSysParam(GParam.IniSectionName, "order_no", order, pending);
                SIIniFile.SetLocalSysParam(GParam.IniSectionName, "flow_no", app.Ini["flow_no"], pending);
                SIIniFile.SetLocalSysParam(GParam.IniSectionName, "amount", "150.00", pending);
                // Return answers the message box titled AliV2CR. The run is then expected to end
                // with the stored order_no and to delete the pending file.
                Dictionary<string, string> r = app.Start("M1[sp]K1[sp]150[sp]127.0.0.1").Keys("^AliV2CR$", "key Return").Result();
                Assert.Equal("1", r["tradeflag"]);
                Assert.Equal(order, r["order_no"]);
                Assert.False(File.Exists(pending));
            }
        }

        [Fact]
        public void PendingSale_NotMatching_IsDeleted()
        {
            using (AppRun app = new AppRun(0))
            {
                string pending = app.PathOf(GParam.LastQueryOrderIni);
                SIIniFile.SetLocalSysParam(GParam.IniSectionName, "order_no", "1", pending);
                // The flow_no "other" never equals this run's flow_no. The program deletes the
                // file and shows the main form, where Escape cancels.
                SIIniFile.SetLocalSysParam(GParam.IniSectionName, "flow_no", "other", pending);
                SIIniFile.SetLocalSysParam(GParam.IniSectionName, "amount", "12.50", pending);
                app.Start().Keys(AppRun.MainTitle, "key Escape");
                Assert.Equal("0", app.Result()["tradeflag"]);
                Assert.False(File.Exists(pending));
            }
        }

        [Fact]
        public void Refund_OfAPaidTrade_AndAboveWhatIsLeft()
        {
            string order = CreateOnly("12.50")["order_no"];
            // Setting sell_way B with the order_no asks for a refund. The first 10 of the 12.50
            // trade succeeds. The second 10 is more than the 2.50 left, so it fails with
            // REFUND_AMT_EXCEED and no refund_id.
            using (AppRun app = new AppRun(0, "sell_way=B", "order_no=" + order))
            {
                Dictionary<string, string> r = app.Start("M1[sp]K1[sp]10[sp]127.0.0.1").Result();
                Assert.Equal("1", r["tradeflag"]);
                Assert.NotEmpty(r["refund_id"]);
            }
            using (AppRun app = new AppRun(0, "sell_way=B", "order_no=" + order))
            {
                Dictionary<string, string> r = app.Start("M1[sp]K1[sp]10[sp]127.0.0.1").Result();
                Assert.Equal("0", r["tradeflag"]);
                Assert.False(r.ContainsKey("refund_id"));
                Assert.Contains("REFUND_AMT_EXCEED", app.Log());
            }
        }

        [Fact]
        public void Escape_Cancels()
        {
            using (AppRun app = new AppRun(0))
            {
                Dictionary<string, string> r = app.Start().Keys(AppRun.MainTitle, "key Escape").Result();
                Assert.Equal("0", r["tradeflag"]);
                Assert.False(r.ContainsKey("trade_no"));
            }
        }

        [Fact]
        public void Escape_Cancels_OnAWideScreen()
        {
            // The -displayfd 1 option makes Xvfb print the display number it chose on standard
            // output, and that number is read next.
            Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 3840x2160x24") { UseShellExecute = false, RedirectStandardOutput = true });
            string display = Environment.GetEnvironmentVariable("DISPLAY");
            try
            {
                // DISPLAY is changed for this whole process before AppRun starts anything. Both
                // the program and every xdotool call inherit it. The finally block restores the
                // old value and kills this Xvfb even if an assert throws.
                Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
                using (AppRun app = new AppRun(0))
                {
                    Assert.Equal("0", app.Start().Keys(AppRun.MainTitle, "key Escape").Result()["tradeflag"]);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("DISPLAY", display);
                xvfb.Kill();
            }
        }

        [Fact]
        public void Keypad_KeysACodeAndEnter()
        {
            using (AppRun app = new AppRun(0))
            {
                // Keys with no key strings only waits for the main form and focuses it.
                app.Start().Keys(AppRun.MainTitle);
                foreach (char d in Code + "9")
                {
                    // Each keypad button is found as a window named exactly its digit and clicked
                    // 5 pixels in. The extra "9" is typed so that Backspace has something to
                    // remove, which leaves auth_code equal to Code.
                    AppRun.Xdo("mousemove --window " + AppRun.Xdo("search --name ^" + d + "$") + " 5 5 click 1");
                }
                // Backspace and Enter sit right of the 0 key, one and two keys along.
                string zero = AppRun.Xdo("search --name ^0$");
                int width = AppRun.Width(zero);
                // If the 0 key is 50 pixels wide, Backspace is clicked at x 62 and Enter at x 120,
                // both measured from the 0 key's left edge.
                AppRun.Xdo("mousemove --window " + zero + " " + (width + 12) + " 5 click 1");
                AppRun.Xdo("mousemove --window " + zero + " " + (2 * width + 20) + " 5 click 1");
                Dictionary<string, string> r = app.Result();
                Assert.Equal("1", r["tradeflag"]);
                Assert.Equal(Code, r["auth_code"]);
            }
        }

        [Fact]
        public void Precreate_ShowsTheQrAndEndsPaid()
        {
            using (AppRun app = new AppRun(2))
            {
                Dictionary<string, string> r = app.Start().Result();
                Assert.Equal("1", r["tradeflag"]);
                // Interface type 2 shows a QR code. The qrcode must contain the trade_no, and its
                // image must be saved as jd_qrcode/<order_no>.jpg.
                Assert.Contains(r["trade_no"], r["qrcode"]);
                Assert.True(File.Exists(Path.Combine(app.PathOf("jd_qrcode"), r["order_no"] + ".jpg")));
            }
        }

        [Fact]
        public void Query_PaidAndUnknownOrders()
        {
            Dictionary<string, string> paid = CreateOnly("12.50");
            // Interface type 3 queries the order just created. The query must return that order's
            // trade_no, while order 404 must fail with no trade_no.
            using (AppRun app = new AppRun(3, "order_no=" + paid["order_no"]))
            {
                Dictionary<string, string> r = app.Start().Result();
                Assert.Equal("1", r["tradeflag"]);
                Assert.Equal(paid["trade_no"], r["trade_no"]);
            }
            using (AppRun app = new AppRun(3, "order_no=404"))
            {
                Dictionary<string, string> r = app.Start().Result();
                Assert.Equal("0", r["tradeflag"]);
                Assert.False(r.ContainsKey("trade_no"));
            }
        }

        [Fact]
        public void QrImage_IsSavedUnderTheOrderNo()
        {
            // Interface type 4 only draws the given qrcode. It is saved as Q1.jpg from the
            // order_no, and the image is checked to be 228 by 228.
            using (AppRun app = new AppRun(4, "order_no=Q1", "qrcode=https://example.com/pay?id=1"))
            {
                Assert.Equal("1", app.Start().Result()["tradeflag"]);
                using (Image img = Image.FromFile(Path.Combine(app.PathOf("jd_qrcode"), "Q1.jpg")))
                {
                    Assert.Equal(new Size(228, 228), img.Size);
                }
            }
        }

        [Fact]
        public void Cancel_PaidWaitingAndUnknownOrders()
        {
            // A fresh order is created for each amount, and cancelling each must succeed without a
            // cancel_err_msg.
            foreach (string amount in new[] { "12.50", "150" })
            {
                using (AppRun app = new AppRun(5, "order_no=" + CreateOnly(amount)["order_no"]))
                {
                    Dictionary<string, string> r = app.Start().Result();
                    Assert.Equal("1", r["tradeflag"]);
                    Assert.False(r.ContainsKey("cancel_err_msg"));
                }
            }
            using (AppRun app = new AppRun(5, "order_no=404"))
            {
                Dictionary<string, string> r = app.Start().Result();
                Assert.Equal("0", r["tradeflag"]);
                // The whole error text is compared, so any change to how the program builds
                // cancel_err_msg from the server's code, sub-code and message breaks this check.
                Assert.Equal("撤销失败： 40004 Business Failed ACQ.TRADE_NOT_EXIST 交易不存在", r["cancel_err_msg"]);
            }
        }

        [Fact]
        public void CreateOnly_CreatesAPaidTrade()
        {
            Dictionary<string, string> r = CreateOnly("12.50");
            Assert.Equal("Y", r["is_success"]);
            Assert.Equal("1", r["tradeflag"]);
            Assert.NotEmpty(r["trade_no"]);
        }

        [Fact]
        public void CreateOnly_RefusedAndUnreachable()
        {
            using (AppRun app = new AppRun(6, "seed=1"))
            {
                Dictionary<string, string> r = app.Start().Result();
                // The seed "1" is refused by the server, which sets is_success N and fail_code
                // INVALID_AUTH_CODE.
                Assert.Equal("N", r["is_success"]);
                Assert.Equal("INVALID_AUTH_CODE", r["fail_code"]);
                Assert.Equal("0", r["tradeflag"]);
            }
            using (AppRun app = new AppRun(6, "seed=" + Code))
            {
                Dictionary<string, string> r = app.Start(NoServer).Result();
                // When the server is unreachable there is no server reply. Instead code is "error"
                // and msg holds a message.
                Assert.Equal("error", r["code"]);
                Assert.NotEmpty(r["msg"]);
                Assert.Equal("0", r["tradeflag"]);
            }
        }

        [Fact]
        public void InputText_WinsOverTheArguments()
        {
            using (AppRun app = new AppRun(6, "seed=" + Code))
            {
                StringBuilder enc = new StringBuilder(2048);
                RsaHelper.LibEncrypt("app_id=M1\ntotal_amount=12.50\ntrade_no=\nserver_ip=127.0.0.1", enc, 2048);
                File.WriteAllText(app.PathOf(GParam.InputTXTName), enc.ToString());
                Dictionary<string, string> r = app.Start(NoServer).Result();
                Assert.Equal("Y", r["is_success"]);
            }
        }

        [Fact]
        public void IpFile_ReplacesTheServerIp()
        {
            using (AppRun app = new AppRun(6, "seed=" + Code))
            {
                // The spaces and CRLF around the IP must be trimmed. Success shows that this
                // file's IP replaces the one in the arguments.
                File.WriteAllText(app.PathOf("AliV2CRip.txt"), " 127.0.0.1 \r\n");
                Assert.Equal("Y", app.Start(NoServer).Result()["is_success"]);
            }
        }

        [Fact]
        public void MissingFieldOrUndecryptableText_StopsWithoutResult()
        {
            // Writing "softdog_id=" drops that key from the input INI. The program then shows a
            // message box titled AliV2CR, exits with code 0 once Return closes it, and writes no
            // result file.
            using (AppRun app = new AppRun(0, "softdog_id="))
            {
                Assert.Empty(app.Start().Keys("^AliV2CR$", "key Return").Result());
                Assert.Contains("softdog_id", app.Log());
            }
            using (AppRun app = new AppRun(0))
            {
                // Text that cannot be decrypted stops the run in the same way as a missing field.
                File.WriteAllText(app.PathOf(GParam.InputTXTName), "not encrypted");
                Assert.Empty(app.Start().Keys("^AliV2CR$", "key Return").Result());
            }
        }
    }
}
