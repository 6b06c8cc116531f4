/*
 * The wait dialog. FrmMain hands it a MakeModel copy and a trade type; when shown it posts the copy
 * to the payment server on a worker thread, waits for the buyer where the trade waits, and closes
 * itself with the outcome in trade_status and LabelReturnMsg. A paid trade's numbers go to
 * FrmMain's static fields for EnvExit. A sale whose outcome is still unknown when the dialog
 * closes is kept in the pending-query file, which FrmMain_Load offers on the next sale.
 * TransQuery and CreatePayOnly call QueryCore and CreateTrans without showing the dialog.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using EvmetorWxpayWCF;

namespace AliV2CR
{
    public enum MyTradeType
    {
        pay,
        payquery,
        refund,
        precreate
    }

    /// <summary>
    /// WAIT_BUYER_PAY also stands for an outcome that is still unknown.
    /// </summary>
    public enum alipayv2_trade_state
    {
        WAIT_BUYER_PAY,
        TRADE_CLOSED,
        TRADE_SUCCESS
    }

    public class FrmWaitWx : Form
    {
        /// <summary>
        /// Server path for each MyTradeType, in the enum's order.
        /// </summary>
        static readonly string[] TradePaths = { "/jdpay/pay", "/jdpay/query", "/jdpay/refund", "/jdpay/precreate" };

        public alipayv2_trade_state trade_status = alipayv2_trade_state.WAIT_BUYER_PAY;
        public string LabelReturnMsg = string.Empty;
        public bool ManualCancel = false;

        JdPayInfo _copyPay;
        MyTradeType _tradeType;
        ManualResetEvent _closed = new ManualResetEvent(false);
        Label lblInfo;
        PictureBox picQrCode;
        Button btnCancel;

        public FrmWaitWx(JdPayInfo copyPay, MyTradeType tradeType)
        {
            _copyPay = copyPay;
            _tradeType = tradeType;
            bool showQr = tradeType == MyTradeType.precreate;

            lblInfo = new Label();
            lblInfo.Bounds = new Rectangle(10, 10, 300, 40);
            lblInfo.TextAlign = ContentAlignment.MiddleCenter;
            lblInfo.Font = new Font("宋体", 11F);
            lblInfo.Text = tradeType == MyTradeType.refund ? "正在退款，请稍候…" : "正在处理交易，请稍候…";
            picQrCode = new PictureBox();
            picQrCode.Bounds = new Rectangle(46, 55, 228, 228);
            picQrCode.SizeMode = PictureBoxSizeMode.CenterImage;
            picQrCode.Visible = showQr;
            btnCancel = new Button();
            btnCancel.Text = "取消";
            btnCancel.Bounds = new Rectangle(120, showQr ? 290 : 60, 80, 28);
            btnCancel.Click += new EventHandler(this.btnCancel_Click);
            this.Controls.Add(lblInfo);
            this.Controls.Add(picQrCode);
            this.Controls.Add(btnCancel);

            this.CancelButton = btnCancel;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(320, showQr ? 328 : 98);
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = GParam.PayWayName;
            this.Shown += delegate { new Thread(this.RunTrade) { IsBackground = true }.Start(); };
            this.FormClosed += new FormClosedEventHandler(this.FrmWaitWx_FormClosed);
        }

        /// <summary>
        /// Posts the copy to the endpoint of this dialog's trade type and returns the reply text.
        /// </summary>
        public string CreateTrans()
        {
            return Post(TradePaths[(int)_tradeType]);
        }

        public JdPayRetInfo QueryCore()
        {
            return JsonConvert.DeserializeObject<JdPayRetInfo>(Post(TradePaths[(int)MyTradeType.payquery]));
        }

        string Post(string path)
        {
            string sUrl = "http://" + _copyPay.server_ip + ":" + GParam.serverPort + path;
            GLog.WLog(path + " 通讯开始");
            string strRst = MU.HttpReq(sUrl, JsonConvert.SerializeObject(_copyPay));
            GLog.WLog(path + " 通讯结束:" + strRst);
            return strRst;
        }

        /// <summary>
        /// Worker thread: creates the trade (or, for payquery, queries it), then queries every two
        /// seconds while the trade waits for the buyer, until it is paid, refused or closed, or
        /// copy.expire seconds have passed. A network error ends the wait with the outcome unknown.
        /// </summary>
        void RunTrade()
        {
            alipayv2_trade_state state = alipayv2_trade_state.WAIT_BUYER_PAY;
            string msg = string.Empty;
            JdResponseData last = null;
            try
            {
                DateTime deadline = DateTime.Now.AddSeconds(SIString.TryInt(_copyPay.expire, 121));
                JdPayRetInfo ret = _tradeType == MyTradeType.payquery ? QueryCore() : JsonConvert.DeserializeObject<JdPayRetInfo>(CreateTrans());
                if (_tradeType == MyTradeType.precreate && ret.is_success == "Y")
                {
                    string qr = ret.data.qrcode;
                    OnForm(delegate { ShowQrCode(qr); });
                }
                while (true)
                {
                    last = ret.data ?? last;
                    if (ret.is_success != "Y")
                    {
                        state = alipayv2_trade_state.TRADE_CLOSED;
                        msg = ret.fail_code + " " + ret.fail_reason;
                        break;
                    }
                    if (ret.data.status == 2)
                    {
                        state = alipayv2_trade_state.TRADE_SUCCESS;
                        break;
                    }
                    if (ret.data.status != 1)
                    {
                        state = alipayv2_trade_state.TRADE_CLOSED;
                        msg = "交易已关闭";
                        break;
                    }
                    if (DateTime.Now > deadline)
                    {
                        msg = "等待用户付款超时，请稍后查询";
                        break;
                    }
                    OnForm(delegate { lblInfo.Text = "等待用户付款…"; });
                    if (_closed.WaitOne(2000))
                    {
                        return;
                    }
                    ret = QueryCore();
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
                GLog.WLog("FrmWaitWx " + _tradeType + ":" + MU.GED(ex));
            }
            OnForm(delegate { Finish(state, msg, last); });
        }

        void OnForm(MethodInvoker action)
        {
            try
            {
                if (!_closed.WaitOne(0))
                {
                    this.BeginInvoke(action);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        void ShowQrCode(string qr)
        {
            GParam.qrcode = qr;
            picQrCode.Image = FrmMain.EncodeQrCode(qr);
            if (GParam.gen_qrcode_img == "1")
            {
                FrmMain.GenQrCodeFromUrl(qr, FrmMain.payinfo.order_no);
            }
        }

        void Finish(alipayv2_trade_state state, string msg, JdResponseData last)
        {
            if (ManualCancel)
            {
                return;
            }
            trade_status = state;
            LabelReturnMsg = msg;
            if (last != null)
            {
                GParam.trade_status = last.status.ToString();
                if (state == alipayv2_trade_state.TRADE_SUCCESS)
                {
                    FrmMain._trade_no = last.trade_no;
                    FrmMain._order_no = last.order_no;
                    FrmMain._promotionAmount = last.promotionAmount;
                    if (_tradeType == MyTradeType.refund)
                    {
                        FrmMain._refund_id = last.refund_id;
                    }
                }
            }
            GLog.WLog("FrmWaitWx " + _tradeType + " 结束:" + state + " " + msg);
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            ManualCancel = true;
            this.Close();
        }

        /// <summary>
        /// Keeps a sale whose outcome is unknown in the pending-query file, and deletes the file
        /// once a sale has a final outcome.
        /// </summary>
        private void FrmWaitWx_FormClosed(object sender, FormClosedEventArgs e)
        {
            _closed.Set();
            if (_tradeType != MyTradeType.pay && _tradeType != MyTradeType.payquery)
            {
                return;
            }
            if (trade_status == alipayv2_trade_state.WAIT_BUYER_PAY)
            {
                SIIniFile.SetLocalSysParam(GParam.IniSectionName, "order_no", FrmMain.payinfo.order_no, GParam.LastQueryOrderIniFname);
                SIIniFile.SetLocalSysParam(GParam.IniSectionName, "flow_no", FrmMain.payinfo.flow_no, GParam.LastQueryOrderIniFname);
                SIIniFile.SetLocalSysParam(GParam.IniSectionName, "amount", FrmMain.payinfo.amount, GParam.LastQueryOrderIniFname);
                GLog.WLog("结果未知，写入待查询单据:" + FrmMain.payinfo.order_no);
            }
            else if (File.Exists(GParam.LastQueryOrderIniFname))
            {
                File.Delete(GParam.LastQueryOrderIniFname);
            }
        }
    }
}
