/*
 * Runs one payment operation for the checkout and reports the outcome in a result file. The
 * constructor resolves file paths and reads interface_type. FrmMain_Load removes the old result,
 * loads parameters from an input text file or the argument string plus an INI file, and validates
 * them. It then waits for a scanned code (type 0) or runs a preset job: 2 precreate, 3 query, 4 QR
 * image, 5 cancel, 6 create only. Every request sends a MakeModel copy of the static payinfo.
 * Static fields collect the outcome, and EnvExit writes them and ends the application.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Newtonsoft.Json;
using System.Net;
using ThoughtWorks.QRCode.Codec;
using System.Drawing.Imaging;
using EvmetorWxpayWCF;

namespace AliV2CR
{
	/// <summary>
	/// 支付主窗体
	/// </summary>
    public class FrmMain : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private Label label4;
        private TextBox txtAmt;
        private TextBox txtBarCode;
        private Label label1;
        private NumKeyBoard numKeyBoard1;
        private TextBox lblMessage;
        private PictureBox pictureBox1;
        private Label lblTitle;
        /// <summary>
        /// Set by btnOk_Click and cleared by FrmMain_KeyDown once that call returns. Enter
        /// therefore cannot start btnOk_Click again while a previous call is still running.
        /// </summary>
        private bool isBusy = false;

        public static bool _isCancel = true; //撤销或失败时为true，交易成功时为false
        /// <summary>
        /// _trade_no, _refund_id and _promotionAmount are written to the result file by EnvExit
        /// when non-empty. _promotionAmount starts at "0", so it is written even when no job sets
        /// it.
        /// </summary>
        public static string _trade_no = string.Empty;
        public static string _order_no = string.Empty;
        public static string _refund_id = string.Empty;
        public static string _receipt_amount = "0";
        public static string _promotionAmount = "0";

        /// <summary>
        /// The single parameter set for this run, created in the constructor. It is static so the
        /// static EnvExit can read sell_way, seed and order_no from it.
        /// </summary>
        public static JdPayInfo payinfo;

        public decimal ReturnMoney
        {
            get { return _returnMoney; }
        }
        /// <summary>
        /// Amount parsed from txtAmt in btnOk_Click; it is negative for a refund.
        /// </summary>
        decimal _returnMoney = 0m;//返回扫码金额
        string strRst = string.Empty;

        /// <summary>
        /// 回车串
        /// </summary>
        string reqExStr = "";

        /// <summary>
        /// 签名私钥P1P2字串
        /// </summary>
        String priKeyStrP1 = string.Empty;
        String priKeyStrP2 = string.Empty;

        /// <summary>
        /// 支付宝公钥P1P2 
        /// </summary>
        String aliPubKeyStrP1 = string.Empty;
        String aliPubKeyStrP2 = string.Empty;

        /// <summary>
        /// Last copy built by MakeModel. BarCodePay and BarCodeReturn hand this field, not their
        /// parameter, to FrmWaitWx.
        /// </summary>
        JdPayInfo _copyPay = new JdPayInfo();

        string _strRefund = string.Empty;
        string _strPrecreate = string.Empty;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// txtAmt is disabled, so the amount comes only from the input. KeyPreview lets the form
        /// see Enter and Escape before the focused box does. Load, Shown and KeyDown are wired to
        /// the handlers below.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmMain));
            this.label4 = new System.Windows.Forms.Label();
            this.txtAmt = new System.Windows.Forms.TextBox();
            this.txtBarCode = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.lblMessage = new System.Windows.Forms.TextBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lblTitle = new System.Windows.Forms.Label();
            this.numKeyBoard1 = new NumKeyBoard();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("宋体", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label4.Location = new System.Drawing.Point(32, 51);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(82, 15);
            this.label4.TabIndex = 17;
            this.label4.Text = "应付金额：";
            // 
            // txtAmt
            // 
            this.txtAmt.Enabled = false;
            this.txtAmt.Font = new System.Drawing.Font("宋体", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.txtAmt.Location = new System.Drawing.Point(123, 48);
            this.txtAmt.Name = "txtAmt";
            this.txtAmt.Size = new System.Drawing.Size(207, 24);
            this.txtAmt.TabIndex = 18;
            // 
            // txtBarCode
            // 
            this.txtBarCode.Font = new System.Drawing.Font("宋体", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.txtBarCode.Location = new System.Drawing.Point(123, 84);
            this.txtBarCode.Name = "txtBarCode";
            this.txtBarCode.Size = new System.Drawing.Size(207, 24);
            this.txtBarCode.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("宋体", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.label1.Location = new System.Drawing.Point(32, 87);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(82, 15);
            this.label1.TabIndex = 19;
            this.label1.Text = "手机条码：";
            // 
            // lblMessage
            // 
            this.lblMessage.ForeColor = System.Drawing.Color.Red;
            this.lblMessage.Location = new System.Drawing.Point(34, 111);
            this.lblMessage.Multiline = true;
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.ReadOnly = true;
            this.lblMessage.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.lblMessage.Size = new System.Drawing.Size(296, 48);
            this.lblMessage.TabIndex = 22;
            this.lblMessage.Visible = false;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(268, 220);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(59, 53);
            this.pictureBox1.TabIndex = 23;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Click += new System.EventHandler(this.pictureBox1_Click);
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblTitle.ForeColor = System.Drawing.Color.Blue;
            this.lblTitle.Location = new System.Drawing.Point(130, 13);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(59, 16);
            this.lblTitle.TabIndex = 24;
            this.lblTitle.Text = "支付宝";
            // 
            // numKeyBoard1
            // 
            this.numKeyBoard1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(227)))), ((int)(((byte)(232)))));
            this.numKeyBoard1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("numKeyBoard1.BackgroundImage")));
            this.numKeyBoard1.Location = new System.Drawing.Point(25, 165);
            this.numKeyBoard1.Name = "numKeyBoard1";
            this.numKeyBoard1.Size = new System.Drawing.Size(305, 164);
            this.numKeyBoard1.TabIndex = 21;
            // 
            // FrmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(358, 346);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.numKeyBoard1);
            this.Controls.Add(this.txtBarCode);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.txtAmt);
            this.Controls.Add(this.label4);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmMain";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "支付宝2.0";
            this.Load += new System.EventHandler(this.FrmMain_Load);
            this.Shown += new System.EventHandler(this.FrmMain_Shown);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FrmMain_KeyDown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Builds the four file paths beside the executable before anything reads them.
        /// FrmMain_Load, MakeModel and EnvExit use only these full names.
        /// </summary>
        public FrmMain()
        {
            InitializeComponent();
            payinfo = new JdPayInfo();
            //2014版使用GParam.InputIniName文件     2016版使用GParam.InputTXTName文件，先暂时一起处理
            GParam.InputIniFullName = Path.Combine(Application.StartupPath, GParam.InputIniName);
            GParam.ResultIniFullName = Path.Combine(Application.StartupPath, GParam.ResultIniName);
            GParam.InputTXTFullName = Path.Combine(Application.StartupPath, GParam.InputTXTName);
            GParam.LastQueryOrderIniFname = Path.Combine(Application.StartupPath, GParam.LastQueryOrderIni);

            try
            {
                // Any interface_type other than 0 runs a job without cashier input, so the window
                // is hidden and minimized. SIString.TryInt is given 0 as its fallback.
                GParam.interface_type = SIString.TryInt(SIIniFile.GetLocalSysParam(GParam.IniSectionName, "interface_type", "0", GParam.InputIniFullName),0);
                if (GParam.interface_type != 0)
                {
                    this.Visible = false;
                    this.WindowState = FormWindowState.Minimized;
                }
            }
            catch (Exception ex)
            {
                MU.ShowOK_top("FrmMain:" + ex.Message);
            }
            // Centers the form on the working area by hand. For example, a working width of 1366
            // and a Width of 364 give (1366 - 364) / 2 = 501, which is formatted with F0 and
            // parsed back as the left edge.
            this.StartPosition = FormStartPosition.Manual;
            this.Left = int.Parse(((decimal)(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width - this.Width) / 2).ToString("F0"));
            this.Top = int.Parse(((decimal)(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height - this.Height) / 2).ToString("F0"));
        }
        #region 窗体事件

        private void FrmMain_Load(object sender, System.EventArgs e)
        {
            payinfo.payc_ver = GetAppVer();

            lblTitle.Text = GParam.PayWayName;
            this.Text = GParam.PayWayName + " [程序：" + payinfo.payc_ver + "]";

            GLog.WLog("-------------------\r\n FrmMain_Load    this.Text:" + this.Text);
            bool needtest = false;

            try
            {
                //----start 计算输入字串的值---------
                //传入的inputTXT是空的，但是还是有这个文件，删除
                if (File.Exists(GParam.ResultIniFullName))
                {
                    // Deleting any earlier result first means a run that stops through
                    // Application.Exit leaves no result file behind. File.Delete fails on a
                    // read-only file, so the attribute is reset first. If the delete still fails,
                    // the run ends through EnvExit.
                    try
                    {
                        File.SetAttributes(GParam.ResultIniFullName, FileAttributes.Normal);
                        File.Delete(GParam.ResultIniFullName);
                    }
                    catch (System.Exception ex)
                    {
                        string strErr = "删除文件时异常，请手动删除此文件：" + GParam.ResultIniFullName + " \r\n异常信息:" + ex.Message;
                        GLog.WLog(strErr);
                        MU.ShowOK_top(strErr);
                        EnvExit();
                        return;
                    }
                }
                
                // order_no and qrcode are read before the input is split because type 4 needs
                // nothing else.
                payinfo.order_no = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "order_no", "", GParam.InputIniFullName);
                GParam.qrcode = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "qrcode", "", GParam.InputIniFullName);
                // Type 4 saves the QR image for qrcode under the order_no name and reports success
                // with tradeflag 1. None of the checks below run for it.
                if (GParam.interface_type == 4)
                {
                    GenQrCodeFromUrl(GParam.qrcode, payinfo.order_no);
                    _isCancel = false;
                    EnvExit();
                    return;
                }

                // Input source order: the text file wins, then the argument string, then an error.
                // The file's content is kept in GParam.InputTXTcontent. MakeModel later tests the
                // same file to pick its routine pair.
                if (File.Exists(GParam.InputTXTFullName))
                {
                    GLog.WLog("存在：" + GParam.InputTXTName);
                    GParam.InputTXTcontent = File.ReadAllText(GParam.InputTXTFullName);

                    // A 2048-character buffer is passed together with its size. If the call leaves
                    // it empty, the run stops with a message.
                    int decValueLen = 2048;
                    StringBuilder decValue = new StringBuilder(decValueLen);
                    RsaHelper.LibDataDecrypt(GParam.InputTXTcontent, decValue, decValueLen);
                    string strDecValue = decValue.ToString();
                    if (string.IsNullOrEmpty(strDecValue))
                    {
                        MU.ShowOK_top("解密失败");
                        Application.Exit();
                        return;
                    }
                    // Fills merchant_no, amount, trade_no and server_ip; the INI keys below add
                    // the rest.
                    this.splitInput2016(strDecValue);
                }
                else if (!string.IsNullOrEmpty(GParam.argsStr))
                {
                    // The argument form supplies only merchant_no, md5key, amount and server_ip.
                    this.splitInput2014(GParam.argsStr);
                }
                else
                {
                    // With neither source present, the run ends without a result file.
                    if (!needtest)
                    {
                        MU.ShowOK_top("输入参数为空！");
                        Application.Exit();
                        return;
                    }
                }
                GLog.WLog("传入的server_ip:" + payinfo.server_ip);

                // A server address in AliV2CRip.txt beside the executable replaces the one from
                // the input, after trimming.
                string ipfname = "AliV2CRip.txt";
                string fipfname = Path.Combine(Application.StartupPath, ipfname);
                if (File.Exists(fipfname))
                {
                    GLog.WLog("存在文件:" + ipfname);
                    payinfo.server_ip = File.ReadAllText(fipfname).Trim();
                    GLog.WLog(" server_ip被改为:" + payinfo.server_ip);
                }

                //----start 以下是2014版的
                payinfo.app_name = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "app_name", "", GParam.InputIniFullName);
                payinfo.app_ver = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "app_ver", "", GParam.InputIniFullName);
                payinfo.trade_name = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "trade_name", "", GParam.InputIniFullName);
                payinfo.softdog_id = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "softdog_id", "", GParam.InputIniFullName);
                payinfo.sell_way = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "sell_way", "", GParam.InputIniFullName);
                payinfo.flow_no = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "flow_no", "", GParam.InputIniFullName);
                payinfo.branch_no = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "branch_no", "", GParam.InputIniFullName);
                payinfo.sub_mer = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "sub_mer", "", GParam.InputIniFullName);
                // sub_mer falls back to branch_no when the INI leaves it empty.
                if (string.IsNullOrEmpty(payinfo.sub_mer))
                {
                    payinfo.sub_mer = payinfo.branch_no;
                }
                payinfo.term_no = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "term_no", "", GParam.InputIniFullName);
                payinfo.trade_describle = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "trade_describle", "", GParam.InputIniFullName);
                payinfo.extra_info = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "extra_info", "", GParam.InputIniFullName);
                String rndLen = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "random_no_len", "", GParam.InputIniFullName);
                // random_no_len sets how many random digits MakeOutTradeNo appends.
                // SIString.TryInt is given 3 for when the value is missing.
                GParam.RandomNoLen = SIString.TryInt(rndLen, 3);
                payinfo.seed = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "seed", "", GParam.InputIniFullName);
                GParam.gen_qrcode_img = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "gen_qrcode_img", "1", GParam.InputIniFullName);
                string stNotifyUrl = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "notify_url", "", GParam.InputIniFullName);
                // notify_url is assigned only when the INI provides one.
                if (!string.IsNullOrEmpty(stNotifyUrl))
                {
                    payinfo.notify_url = stNotifyUrl;
                }
                //----end 以下是2014版的

                if (SIString.TryDec(payinfo.amount) == 0)
                {
                    // Each check in this run of checks stops with Application.Exit rather than
                    // EnvExit. Because the old result was already deleted, no result file exists
                    // afterwards.
                    string strErr = "参数金额为0!";
                    GLog.WLog(strErr);
                    MU.ShowOK_top(strErr);
                    Application.Exit();
                    return;
                }
                if (string.IsNullOrEmpty(payinfo.softdog_id))
                {
                    string strErr = "加密狗号softdog_id不能为空!";
                    GLog.WLog(strErr);
                    MU.ShowOK_top(strErr);
                    Application.Exit();
                    return;
                }
                if (string.IsNullOrEmpty(payinfo.branch_no))
                {
                    string strErr = "门店号branch_no不能为空!";
                    GLog.WLog(strErr);
                    MU.ShowOK_top(strErr);
                    Application.Exit();
                    return;
                }
                if (string.IsNullOrEmpty(payinfo.app_name))
                {
                    string strErr = "产品名app_name不能为空!";
                    GLog.WLog(strErr);
                    MU.ShowOK_top(strErr);
                    Application.Exit();
                    return;
                }
                if (string.IsNullOrEmpty(payinfo.app_ver))
                {
                    string strErr = "产品版本app_ver不能为空!";
                    GLog.WLog(strErr);
                    MU.ShowOK_top(strErr);
                    Application.Exit();
                    return;
                }
                if (string.IsNullOrEmpty(payinfo.flow_no))
                {
                    string strErr = "产品流水号flow_no不能为空!";
                    GLog.WLog(strErr);
                    MU.ShowOK_top(strErr);
                    Application.Exit();
                    return;
                }
                if (string.IsNullOrEmpty(payinfo.trade_name))
                {
                    string strErr = "交易名称trade_name不能为空!";
                    GLog.WLog(strErr);
                    MU.ShowOK_top(strErr);
                    Application.Exit();
                    return;
                }
                if (string.IsNullOrEmpty(payinfo.server_ip))
                {
                    string strErr = "server_ip不能为空!";
                    GLog.WLog(strErr);
                    MU.ShowOK_top(strErr);
                    Application.Exit();
                    return;
                }

                // The trade number is built here only to test its length; its random part has a
                // fixed width. For example, softdog_id of 8 characters, branch_no of 4, flow_no of
                // 18 and 3 random digits give 33, which is rejected.
                if (MakeOutTradeNo().Length > 32)
                {
                    string strErr = string.Format("锁号{0}+门店号{1}+产品流水号{2}+{3}位随机数大于32位，请调整产品流水号!", payinfo.softdog_id, payinfo.branch_no, payinfo.flow_no, GParam.RandomNoLen);
                    GLog.WLog(strErr);
                    MU.ShowOK_top(strErr);
                    Application.Exit();
                    return;
                }

                if (GParam.interface_type == 0) //是业务接口
                {
                    // The cashier flow needs sell_way; a blank or whitespace value stops the run.
                    if (string.IsNullOrEmpty(payinfo.sell_way) || string.IsNullOrEmpty(payinfo.sell_way.Trim()))
                    {
                        GLog.WLog("参数sell_way为空。");
                        MU.ShowOK_top("参数sell_way为空。");
                        Application.Exit();
                        return;
                    }

                    //准备判断是否有待查询的  查询上次异常单据
                    if (payinfo.sell_way.Trim().ToUpper() == "A")  // A 销售
                    {
                        // A pending-query file from an earlier run is offered only when its
                        // flow_no (trimmed, case-insensitive) and amount match this run. Otherwise
                        // the file is deleted so it is not offered again.
                        if (File.Exists(GParam.LastQueryOrderIniFname))
                        {
                            string stx_order_no = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "order_no", "", GParam.LastQueryOrderIniFname);
                            string stx_flow_no = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "flow_no", "", GParam.LastQueryOrderIniFname);
                            string stx_amount = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "amount", "", GParam.LastQueryOrderIniFname);
                            GLog.WLog("有未完成的查询单据:flow_no:" + stx_flow_no + " amount：" + stx_amount);
                            if (stx_flow_no.Trim().ToLower() == payinfo.flow_no.Trim().ToLower()
                                 && SIString.TryDec(stx_amount) == SIString.TryDec(payinfo.amount))
                            {
                                GLog.WLog("当前传入的flow_no和金额与最后的查询单据匹配");

                                // The dialog quotes the current amount, which equals the stored
                                // one after the match above.
                                string strConfirm = string.Format("有一笔未完成的{0}交易，商户单号{1},流水号{2},金额{3},是否继续查询交易状态来完成此单？\r\n是：继续查询交易状态，完成此单（建议）。\r\n否：进行新的{0}交易。", GParam.PayWayName,stx_order_no,stx_flow_no,payinfo.amount);
                                DialogResult dret = MU.ShowYNtop(strConfirm);
                                GLog.WLog(string.Format("当前对话内容是：\r\n{0} \r\n收银员的选择是：{1}", strConfirm, dret.ToString()));
                                // On Yes, the stored order_no replaces the INI value and the old
                                // trade is queried. Success or a manual cancel ends the run; any
                                // other result shows the dialog's message and falls through to a
                                // new sale. On No, nothing is deleted and the new sale starts.
                                if (dret == DialogResult.Yes)
                                {
                                    GLog.WLog("转入查询逻辑");

                                    payinfo.order_no = stx_order_no;

                                    _copyPay = MakeModel();

                                    // TopMost is dropped while the modal wait dialog runs so the
                                    // dialog can sit above this form. It is restored afterwards.
                                    this.TopMost = false;
                                    FrmWaitWx frmWaitWx = new FrmWaitWx(_copyPay, MyTradeType.payquery);
                                    frmWaitWx.TopMost = true;
                                    frmWaitWx.ShowDialog();
                                    this.TopMost = true;
                                    // Only TRADE_SUCCESS from the wait dialog counts as paid.
                                    if (frmWaitWx.trade_status == alipayv2_trade_state.TRADE_SUCCESS)
                                    {
                                        _isCancel = false;
                                        EnvExit();
                                        return;
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(frmWaitWx.LabelReturnMsg))
                                        {
                                            lblMessage.Visible = true;
                                            lblMessage.Text = frmWaitWx.LabelReturnMsg;
                                        }
                                        if (frmWaitWx.ManualCancel)
                                        {
                                            _isCancel = true;
                                            EnvExit();
                                            return;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                GLog.WLog("传入的flow_no和金额与最后的查询单据对不上，准备删除：" + GParam.LastQueryOrderIniFname);
                                File.Delete(GParam.LastQueryOrderIniFname);
                            }
                        }
                        // The cashier now scans a code into txtBarCode and presses Enter, which
                        // reaches btnOk_Click.
                        txtAmt.Text = payinfo.amount;
                    }
                    else                 //✪撤销B 2014版中没有用
                    {
                        // For a sell_way other than A there is nothing to scan, and the request
                        // starts at once. The amount is shown negative, e.g. 12.50 becomes -12.50.
                        // When sell_way is B, btnOk_Click treats this as a refund and requires the
                        // negative value.
                        txtBarCode.Enabled = false;
                        txtAmt.Text = "-" + payinfo.amount;
                        btnOk_Click(null, null);
                    }
                }
                else //是其他付款码或聚合码
                {
                    // Preset jobs. Types 3, 5 and 6 are followed by EnvExit here, while type 2
                    // ends inside ScanBarCodePay.
                    if (GParam.interface_type == 2)
                    {
                        ScanBarCodePay();
                    }
                    else if (GParam.interface_type == 3)
                    {
                        TransQuery();
                        EnvExit();
                    }
                    else if (GParam.interface_type == 5)
                    {
                        TransCancel();
                        EnvExit();
                    }
                    else if (GParam.interface_type == 6)
                    {
                        CreatePayOnly();
                        EnvExit();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from any job end the application. The message box is shown only for
                // non-zero types.
                string stErr = "load:" + ex.Message;
                GLog.WLog(stErr);
                if (GParam.interface_type != 0)  //业务接口调用的时候是不弹出窗口 因为会阻塞
                {
                    MU.ShowOK_top(stErr);
                }
                Application.Exit();
            }
        }

        private void FrmMain_Shown(object sender, EventArgs e)
        {
            // Only the cashier flow brings the form to the front and focuses the code box. The
            // preset jobs run with the form hidden.
            if (GParam.interface_type == 0)
            {
                TopMost = true;
                this.txtBarCode.Focus();
            }
        }

        /// <summary>
        /// 键盘事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FrmMain_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:  //回车键
                    //先从金额框跳转到条码框
                    if (txtAmt.Focused && txtBarCode.Enabled)
                    {
                        txtBarCode.Focus();
                        return;
                    }

                    // isBusy blocks a second start while btnOk_Click is running. It is reset when
                    // btnOk_Click returns, whether the call succeeded or stopped on a check.
                    if (isBusy)
                        return;
                    this.btnOk_Click(sender, e);
                    isBusy = false;
                    break;
                // Escape, like clicking pictureBox1, ends the run as cancelled.
                case Keys.Escape: //取消按键
                    this.btnEsc_Click(sender, e);
                    break;
            }
        }
        #endregion
        #region 支付交易
        /// <summary>
        /// 取消事件，返回取消状态值
        /// </summary>
        protected virtual void btnEsc_Click(object sender, EventArgs e)
        {
            // Marks the run as cancelled, so EnvExit writes tradeflag 0.
            _isCancel = true;
            this.DialogResult = DialogResult.Cancel;
            FrmMain.EnvExit();
        }

        /// <summary>
        /// Validates the scanned code and the sign of the amount, builds the trade number, copies
        /// the request through MakeModel and hands it to BarCodePay or BarCodeReturn. A failed
        /// check shows its message on the form and leaves the form open for another try.
        /// </summary>
        private void btnOk_Click(object sender, EventArgs e)
        {
            isBusy = true;
            lblMessage.Visible = false;

            if (string.IsNullOrEmpty(payinfo.server_ip))
            {
                lblMessage.Text = "服务地址未设置，付款失败！";
                lblMessage.Visible = true;
                return;
            }
            // merchant_no is what splitInput2016 fills from the app_id line, or the first field of
            // the argument string; hence the app_id wording.
            if (string.IsNullOrEmpty(payinfo.merchant_no))
            {
                lblMessage.Text = "app_id未设置，付款失败！";
                lblMessage.Visible = true;
                return;
            }
            // Only sell_way B is a refund. Anything else, including an empty value, is handled as
            // a sale.
            bool isSell = true;
            if (!string.IsNullOrEmpty(payinfo.sell_way) && (payinfo.sell_way.Trim().ToUpper() == "B"))
            {
                isSell = false;
            }
            if (isSell && string.IsNullOrEmpty(txtBarCode.Text.Trim()))
            {
                lblMessage.Text = "手机条码不能为空！";
                lblMessage.Visible = true;
                txtBarCode.Focus();
                txtBarCode.SelectAll();
                return;
            }

            // The sign must match the direction: a sale needs more than 0 and a refund less than
            // 0. So "-12.50" passes as a refund, and "0" fails both.
            _returnMoney = SIString.TryDec(txtAmt.Text.Trim());
            if (isSell && _returnMoney <= 0)
            {
                lblMessage.Text = "销售付款金额不能小于等于0";
                lblMessage.Visible = true;
                txtAmt.Focus();
                txtAmt.SelectAll();
                return;
            }
            if (!isSell && _returnMoney >= 0)
            {
                lblMessage.Text = "退货付款金额不能大于等于0";
                lblMessage.Visible = true;
                txtAmt.Focus();
                txtAmt.SelectAll();
                return;
            }

            try
            {
                // The same generated number becomes order_no for a sale or refund_no for a refund.
                // For a refund, order_no keeps the INI value.
                string outTradeNo = MakeOutTradeNo();

                // seed carries the scanned code into MakeModel's signed string. For a sale,
                // EnvExit later writes it back as auth_code.
                payinfo.seed = txtBarCode.Text.Trim();
                if(isSell)
                {
                    payinfo.order_no = outTradeNo;
                }
                else
                {
                    payinfo.refund_no = outTradeNo;
                }
                
                // MakeModel must run after order_no or refund_no and seed are set, because the
                // copy takes payinfo's values at that moment.
                _copyPay = MakeModel();

                if(isSell)
                {
                    BarCodePay(payinfo, _copyPay);    //销售
                }
                else
                {
                    BarCodeReturn(payinfo, _copyPay);  //退货
                }
            }
            catch (System.Exception ex)
            {
                GLog.WLog("btnok:" + ex.Message);
                MU.ShowOK_top(ex.Message);
            }
        }

        /// <summary>
        /// Serializes the copy to JSON and passes it, with the /jdpay/pay URL built from
        /// payinfo.server_ip and GParam.serverPort, to MU.HttpReq. The reply text is kept in strRst
        /// and logged.
        /// </summary>
        private void CreateTrans(JdPayInfo copyPay)
        {
            GLog.WLog("进入CreateTrans");
            string stJson = JsonConvert.SerializeObject(copyPay);
            string sServiceIP = payinfo.server_ip;
            string sUrl = "http://" + sServiceIP + ":" + GParam.serverPort + "/jdpay/pay";
            GLog.WLog("创建交易，通讯开始");
            strRst = MU.HttpReq(sUrl, stJson);
            GLog.WLog("创建交易，通讯结束:" + strRst);
        }
        /// <summary>
        /// 扫码付款
        /// </summary>
        public void BarCodePay(JdPayInfo payinfo,JdPayInfo copyPay)
        {
            // Exceptions are only logged, so the form stays open for another scan.
            try
            {
                if (!string.IsNullOrEmpty(payinfo.order_no))
                {
                    GLog.WLog(" 商户单号：" + payinfo.order_no);
                }

                // Success ends the run with tradeflag 1, and a manual cancel ends it with
                // tradeflag 0. Any other result shows the dialog's message and keeps the form open
                // for a new scan.
                this.TopMost = false;
                FrmWaitWx frmWaitWx = new FrmWaitWx(_copyPay, MyTradeType.pay);
                frmWaitWx.TopMost = true;
                frmWaitWx.ShowDialog();
                this.TopMost = true;
                if (frmWaitWx.trade_status == alipayv2_trade_state.TRADE_SUCCESS)
                {
                    _isCancel = false;
                    EnvExit();
                    return;   //退出
                }
                else
                {
                    if (!string.IsNullOrEmpty(frmWaitWx.LabelReturnMsg))
                    {
                        lblMessage.Visible = true;
                        lblMessage.Text = frmWaitWx.LabelReturnMsg;
                    }
                    if (frmWaitWx.ManualCancel)
                    {
                        _isCancel = true;
                        EnvExit();
                        return;   //退出
                    }
                }
            }
            catch (System.Exception ex)
            {
                GLog.WLog("barcodepay:" + ex.Message);
            }
        }
        /// <summary>
        /// Turns payinfo into the request that goes on the wire. It joins merchant_no, md5key,
        /// seed, order_no and amount with [sp], e.g. M1[sp]K1[sp]code[sp]NO1[sp]12.50, and a
        /// RsaHelper routine writes its output for that string into the buffer that becomes
        /// request_data.
        /// </summary>
        private JdPayInfo MakeModel()
        {
            // expire is set on payinfo itself before copying, so every later copy also carries
            // "121".
            payinfo.expire = "121";
            JdPayInfo copyPay = payinfo.ShallowCopy();

            StringBuilder originalData = new StringBuilder(2000);
            string fgf = "[sp]";
            string signStrSrc = payinfo.merchant_no + fgf + payinfo.md5key + fgf + payinfo.seed + fgf + payinfo.order_no + fgf + payinfo.amount;

            //计算得到request_data值
            if (File.Exists(GParam.InputTXTFullName))
            {
                // The routine pair is chosen by the same input text file that FrmMain_Load
                // checked. The version text is read from the buffer before the next call writes to
                // that same buffer.
                int decValueLen = 2048;
                StringBuilder decValue = new StringBuilder(decValueLen);
                RsaHelper.LibDataDecrypt(GParam.InputTXTcontent, decValue, decValueLen);

                RsaHelper.LibVersion2(originalData, 2000);
                copyPay.version = originalData.ToString();

                RsaHelper.LibEncrypt(signStrSrc, originalData, 2000);

                // If the buffer is empty, a message is shown and the copy is returned as it stands
                // at that point.
                if (string.IsNullOrEmpty(originalData.ToString()))
                {
                    MU.ShowOK_top("参数为空。(MakeModel)");
                    return copyPay;
                }
            }
            else
            {
                RsaHelper.LibVersion(originalData, 2000);
                copyPay.version = originalData.ToString();

                RsaHelper.RsaEncrypt(signStrSrc, originalData, 2000);
            }


            copyPay.request_data = originalData.ToString();
            // The five joined fields are blanked on the copy only, so they travel inside
            // request_data alone. payinfo keeps them for EnvExit and for later MakeModel calls.
            copyPay.merchant_no = "";
            copyPay.md5key = "";
            copyPay.seed = "";
            copyPay.amount = "";
            copyPay.order_no = "";

            return copyPay;
        }

        /// <summary>
        /// 扫码退货
        /// </summary>
        public void BarCodeReturn(JdPayInfo payinfo, JdPayInfo copyPay)
        {
            try
            {
                // The log line needs both numbers; trade_no comes only from the trade_no line of
                // the input text file.
                if (!string.IsNullOrEmpty(payinfo.refund_no) && !string.IsNullOrEmpty(payinfo.trade_no))
                {
                    GLog.WLog("商户退款单号：" + payinfo.refund_no + " trade_no：" + payinfo.trade_no);
                }

                // Unlike BarCodePay, every outcome ends the run. Success writes tradeflag 1;
                // anything else shows the dialog's message and writes tradeflag 0.
                this.TopMost = false;
                FrmWaitWx frmWaitWx = new FrmWaitWx(_copyPay, MyTradeType.refund);
                frmWaitWx.TopMost = true;
                frmWaitWx.ShowDialog();
                this.TopMost = true;
                if (frmWaitWx.trade_status == alipayv2_trade_state.TRADE_SUCCESS)
                {
                    _isCancel = false;
                    EnvExit();
                    return;   //退出
                }
                else
                {
                    if (!string.IsNullOrEmpty(frmWaitWx.LabelReturnMsg))
                    {
                        lblMessage.Visible = true;
                        lblMessage.Text = frmWaitWx.LabelReturnMsg;
                    }
                    if (frmWaitWx.ManualCancel)
                    {
                        _isCancel = true;
                        EnvExit();
                        return;   //退出
                    }
                    _isCancel = true;
                    EnvExit();
                }


            }
            catch (System.Exception ex)
            {
                GLog.WLog("barcodereturn:" + ex.Message);
            }
        }

        /// <summary>
        /// 点击图片退出
        /// </summary>
        private void pictureBox1_Click(object sender, EventArgs e)
        {
            this.btnEsc_Click(sender, e);
        }
        #endregion
        #region  功能函数处理
        /// <summary>
        /// 退出时写交易状态
        /// </summary>
        public static void EnvExit()
        {
            // Writes the outcome to the result file and always ends the application, even when a
            // write throws, because Application.Exit sits in finally. Callers still run their own
            // following lines until they return.
            try
            {
                try
                {

                    // A read-only flag left on the file would block the writes, so the attribute
                    // is reset first.
                    if (File.Exists(GParam.ResultIniFullName))
                    {
                        File.SetAttributes(GParam.ResultIniFullName, FileAttributes.Normal);
                    }
                    // Writes a time stamp and reads it back, e.g. 14:30:05.123 gives 143005123. A
                    // mismatch means the file could not be written and is reported, but the
                    // remaining writes are still attempted.
                    string strThisTime = System.DateTime.Now.ToString("HHmmssfff");
                    SIIniFile.SetLocalSysParam(GParam.IniSectionName, "checkTime", strThisTime, GParam.ResultIniFullName);

                    string strReadTime = SIIniFile.GetLocalSysParam(GParam.IniSectionName, "checkTime", "", GParam.ResultIniFullName);
                    if (strThisTime != strReadTime)
                    {
                        string strErr = "写入的时间点:" + strThisTime + "和读出来的时间点：" + strReadTime + "不一致.可能文件是只读的，请手动删除文件：" + GParam.ResultIniFullName;
                        GLog.WLog(strErr);
                        MU.ShowOK_top(strErr);
                    }
                    // tradeflag is 0 for a cancel or failure and 1 for success. A successful sale
                    // also returns the scanned code as auth_code; other successes return refund_id
                    // when one was set.
                    if (_isCancel)
                    {
                        SIIniFile.SetLocalSysParam(GParam.IniSectionName, "tradeflag", "0", GParam.ResultIniFullName);
                    }
                    else
                    {
                        SIIniFile.SetLocalSysParam(GParam.IniSectionName, "tradeflag", "1", GParam.ResultIniFullName);

                        if (!string.IsNullOrEmpty(payinfo.sell_way) && (payinfo.sell_way.Trim().ToUpper() == "A"))
                        {
                            //返回时需要鉴权码
                            SIIniFile.SetLocalSysParam(GParam.IniSectionName, "auth_code", payinfo.seed, GParam.ResultIniFullName);
                        }
                        else if (!string.IsNullOrEmpty(_refund_id))
                        {
                            SIIniFile.SetLocalSysParam(GParam.IniSectionName, "refund_id", _refund_id, GParam.ResultIniFullName);
                        }
                    } // _isCancel 
                    // Each remaining key is written only when its value is non-empty, so an absent
                    // key means the run produced no such value.
                    if (!string.IsNullOrEmpty(_trade_no))
                    {
                        SIIniFile.SetLocalSysParam(GParam.IniSectionName, "trade_no", _trade_no, GParam.ResultIniFullName);
                    }
                    if (!string.IsNullOrEmpty(_promotionAmount))
                    {
                        SIIniFile.SetLocalSysParam(GParam.IniSectionName, "promotionAmount", _promotionAmount, GParam.ResultIniFullName);
                    }
                    // order_no comes from payinfo, so a recovered pending query reports the stored
                    // order_no rather than the INI value.
                    if (payinfo != null && !string.IsNullOrEmpty(payinfo.order_no))
                    {
                        SIIniFile.SetLocalSysParam(GParam.IniSectionName, "order_no", payinfo.order_no, GParam.ResultIniFullName);
                    }
                    if (!string.IsNullOrEmpty(GParam.qrcode))
                    {
                        SIIniFile.SetLocalSysParam(GParam.IniSectionName, "qrcode", GParam.qrcode, GParam.ResultIniFullName);
                    }
                    if (!string.IsNullOrEmpty(GParam.trade_status))
                    {
                        SIIniFile.SetLocalSysParam(GParam.IniSectionName, "trade_status", GParam.trade_status, GParam.ResultIniFullName);
                    }

                    if (!string.IsNullOrEmpty(GParam.cancel_err_msg))
                    {
                        SIIniFile.SetLocalSysParam(GParam.IniSectionName, "cancel_err_msg", GParam.cancel_err_msg, GParam.ResultIniFullName);
                    }
                }
                catch (Exception ex)
                {
                    string stErr = "EnvExit时异常：" + ex.Message + "请手动删除文件：" + GParam.ResultIniFullName;
                    GLog.WLog(stErr);
                    MU.ShowOK_top(stErr);
                }
            }
            finally
            {
                GLog.WLog("程序退出");
                Application.Exit();
            }
        }

        /// <summary>
        /// 禁止拖动窗体
        /// </summary>
        /// <param name="m"></param>
        protected override void WndProc(ref Message m)
        {
            //WM_NCLBUTTONDOWN
            if (m.Msg == 0xA1)
            {
                // Returning without the base call drops a press on the caption, so a drag never
                // starts. Presses elsewhere in the frame still reach base.WndProc.
                if (m.WParam.ToInt32() == 2) //按在标题栏上
                {
                    return;
                }
            }
            base.WndProc(ref m);
        }
        /// <summary>
        /// 组装二维码图片
        /// </summary>
        /// <param name="qr_code"></param>
        public static void GenQrCodeFromUrl(string qr_code, string theFileName)
        {
            // The image goes to jd_qrcode\<theFileName>.jpg under the startup folder. An empty
            // qr_code writes nothing.
            String filename = theFileName + ".jpg";
            GLog.WLog("filename;" + filename);

            String filepath = Path.Combine(Application.StartupPath, "jd_qrcode");
            GLog.WLog("filepath;" + filepath);
            if (!string.IsNullOrEmpty(qr_code))
            {
                GLog.WLog("qr_code 不为空;");
                System.Drawing.Image image = EncodeQrCode(qr_code);
                try
                {
                    // A failure to create the folder is swallowed here. The FileStream below then
                    // fails, and that exception leaves the method.
                    if (!System.IO.Directory.Exists(filepath))
                    {
                        System.IO.Directory.CreateDirectory(filepath);
                    }
                }
                catch
                {
                }
                string fFullName = Path.Combine(filepath, filename);
                GLog.WLog("fFullName;" + fFullName);
                using (FileStream fs = new FileStream(fFullName, FileMode.Create, FileAccess.Write))
                {
                    image.Save(fs, ImageFormat.Jpeg); // System.Drawing.Imaging
                }
                
                image.Dispose();
            }
        }

        /// <summary>
        /// The QR image of qr_code, as saved by GenQrCodeFromUrl and shown by the precreate dialog.
        /// </summary>
        public static System.Drawing.Image EncodeQrCode(string qr_code)
        {
            // Fixed settings: byte mode, a scale of 4, QR version 8 and error correction level
            // M.
            QRCodeEncoder encoder = new QRCodeEncoder();
            encoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
            encoder.QRCodeScale = 4;
            encoder.QRCodeVersion = 8;
            encoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M;
            return encoder.Encode(qr_code);//要生成二维码的文字、数字、地址等
        }

        public void ScanBarCodePay()
        {
            try
            {
                // A fresh trade number is made for every precreate. Every outcome ends the run
                // through EnvExit: success with tradeflag 1, anything else with tradeflag 0.
                payinfo.order_no = MakeOutTradeNo();
                _copyPay = MakeModel();

                this.TopMost = false;
                FrmWaitWx frmWaitWx = new FrmWaitWx(_copyPay, MyTradeType.precreate);
                frmWaitWx.TopMost = true;
                frmWaitWx.ShowDialog();
                this.TopMost = true;
                if (frmWaitWx.trade_status == alipayv2_trade_state.TRADE_SUCCESS)
                {
                    _isCancel = false;
                    EnvExit();
                    return;   //退出
                }
                else
                {
                    if (!string.IsNullOrEmpty(frmWaitWx.LabelReturnMsg))
                    {
                        lblMessage.Visible = true;
                        lblMessage.Text = frmWaitWx.LabelReturnMsg;
                    }
                    if (frmWaitWx.ManualCancel)
                    {
                        _isCancel = true;
                        EnvExit();
                        return;   //退出
                    }
                    _isCancel = true;
                    EnvExit();
                }
            }
            catch (System.Exception ex)
            {
                // The message is shown first; EnvExit then writes tradeflag from _isCancel, which
                // is not changed here.
                lblMessage.Text = "支付失败" + ex.Message;
                MU.ShowOK_top(lblMessage.Text);
                EnvExit();
            }
        }

        /// <summary>
        /// 生成商户订单号 unique  最大32位
        /// </summary>
        public string MakeOutTradeNo()
        {
            // Concatenates softdog_id, branch_no, flow_no and GParam.RandomNoLen random digits.
            // For example, 12345678 + 0012 + 9001 + 572 gives 1234567800129001572, which is 19
            // characters. Only the random tail differs between two calls for the same flow.
            System.Random r = new System.Random();
           
            string stLock = payinfo.softdog_id;
            if (string.IsNullOrEmpty(stLock) || string.IsNullOrEmpty(stLock.Trim()))
            {
                stLock = "00000000";  //万一收银系统锁有误，订单号不重复的问题还是能解决，因为门店%渠道%产品流水和随机数不会一样
            }
            string strFlow = payinfo.flow_no;
            string strRandom = string.Empty;
            for (int i = 1; i <= GParam.RandomNoLen; i++)
            {
                strRandom += r.Next(0, 10);
            }
            string outTradeNo = stLock + payinfo.branch_no + strFlow + strRandom ;
            return outTradeNo;
        }
        /// <summary>
        /// 执行查询交易
        /// </summary>
        public void TransQuery()
        {
            // Queries the trade named by payinfo.order_no from the INI by calling QueryCore
            // directly, without showing the wait dialog. A null reply or is_success other than Y
            // records nothing. The caller's EnvExit then writes tradeflag 0.
            JdPayInfo copyPay = MakeModel();
            FrmWaitWx frmWaitWx = new FrmWaitWx(copyPay, MyTradeType.payquery);
            JdPayRetInfo jdp = frmWaitWx.QueryCore();
            if (jdp != null)
            {
                JdResponseData jret = jdp.data;
                if (!string.IsNullOrEmpty(jdp.is_success) && (jdp.is_success.Trim().ToUpper() == "Y"))
                {
                    int trade_state = jret.status;
                    GParam.trade_status = trade_state.ToString();
                    GLog.WLog("PayExpProc,trade_state:" + trade_state);
                    // Status 2 is the only value treated as success: trade_no, order_no and
                    // promotionAmount are kept and tradeflag 1 is written. Any other status is
                    // stored in GParam.trade_status, and the run ends as cancelled.
                    if (trade_state == 2)
                    {
                        if (!string.IsNullOrEmpty(jret.trade_no))
                        {
                            _trade_no = jret.trade_no;
                        }
                        if (!string.IsNullOrEmpty(jret.order_no))
                        {
                            _order_no = jret.order_no; //商户单号
                        }
                        _promotionAmount = jret.promotionAmount.ToString();
                        _isCancel = false;
                        EnvExit();
                    }
                }
            }
        }

        /// <summary>
        /// 撤销交易
        /// </summary>
        private void TransCancel()
        {
            // Asks the server to cancel payinfo.order_no. A retry_flag of Y returns early with a
            // note in cancel_err_msg, and code 10000 ends the run with tradeflag 1. Other codes
            // build cancel_err_msg, and a null reply sets nothing. In each non-success case,
            // Load's following EnvExit writes tradeflag 0 along with any message.
            JdPayInfo copyPay = MakeModel();
            AlipayV2CancelResult cancelResult = CancelCore(copyPay);

            if (cancelResult != null && cancelResult.alipay_trade_cancel_response != null)
            {
                alipay_trade_cancel_response res_ = cancelResult.alipay_trade_cancel_response;

                if (!string.IsNullOrEmpty(res_.retry_flag) && (res_.retry_flag.Trim().ToUpper() == "Y"))
                {
                    //重试
                    GParam.cancel_err_msg = "需要重试撤销";
                    return;
                }
                if (!string.IsNullOrEmpty(res_.code) && (res_.code.Trim().ToUpper() == "10000"))
                {
                    _isCancel = false;
                    EnvExit();
                    return;   //退出
                }
                else
                {
                    // Each part that is present is appended after a space. For example, code 20000
                    // and msg busy give 撤销失败： 20000 busy.
                    string strErrMsg = "撤销失败：";
                    if (!string.IsNullOrEmpty(res_.code))
                    {
                        strErrMsg += " " + res_.code;
                    }
                    if (!string.IsNullOrEmpty(res_.msg))
                    {
                        strErrMsg += " " + res_.msg;
                    }
                    if (!string.IsNullOrEmpty(res_.sub_code))
                    {
                        strErrMsg += " " + res_.sub_code;
                    }
                    if (!string.IsNullOrEmpty(res_.sub_msg))
                    {
                        strErrMsg += " " + res_.sub_msg;
                    }
                    GParam.cancel_err_msg = strErrMsg;
                }
            }
        }
        public AlipayV2CancelResult CancelCore(JdPayInfo copyPay)
        {


            // Posts the copy as UTF-8 JSON to /jdpay/AlipayV2cancel on payinfo.server_ip and
            // GParam.serverPort, then binds the reply to AlipayV2CancelResult. Network and JSON
            // errors are not caught here; they reach FrmMain_Load's handler.
            WebClient wc = new WebClient();
            wc.Headers["Content-Type"] = "application/json"; 
            wc.Encoding = System.Text.Encoding.UTF8;

            string stJson = JsonConvert.SerializeObject(copyPay);
            string sServiceIP = payinfo.server_ip;

            GLog.WLog("撤销交易开始");
            string stRet = wc.UploadString("http://" + sServiceIP + ":" + GParam.serverPort + "/jdpay/AlipayV2cancel", "POST", stJson);
            GLog.WLog("撤销交易结束：" + stRet);

            AlipayV2CancelResult r = JsonConvert.DeserializeObject<AlipayV2CancelResult>(stRet);
            return r;
        }
        /// <summary>
        /// 取工控版本
        /// </summary>
        /// <returns></returns>
        public static string GetAppVer()
        {
            string strReleaseCode = "1.0.0.0";
            try
            {
                object[] objFVA =
                    System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(
                        typeof(System.Reflection.AssemblyFileVersionAttribute), false);

                if (objFVA.Length > 0)
                {
                    strReleaseCode = ((System.Reflection.AssemblyFileVersionAttribute)objFVA[0]).Version;
                }
            }
            catch
            {
            }
            return strReleaseCode;
        }

        private void CreatePayOnly()
        {
            try
            {
                // Creates the trade without waiting for payment: FrmWaitWx.CreateTrans is called
                // directly and its JSON reply is bound to JdPayRetInfo. is_success, fail_code and
                // fail_reason go straight into the result file. On Y, the trade number and
                // promotion amount are kept and _isCancel is cleared; Load's following EnvExit
                // adds the rest.
                payinfo.order_no = MakeOutTradeNo();

                JdPayInfo copyPay = MakeModel();
                FrmWaitWx frmWaitWx = new FrmWaitWx(copyPay, MyTradeType.pay);
                string retJson = frmWaitWx.CreateTrans();
                JdPayRetInfo retInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<JdPayRetInfo>(retJson);
                JdResponseData jdr = retInfo.data;
                if (!string.IsNullOrEmpty(retInfo.is_success))
                {
                    SIIniFile.SetLocalSysParam(GParam.IniSectionName, "is_success", retInfo.is_success, GParam.ResultIniFullName);
                }
                if (!string.IsNullOrEmpty(retInfo.fail_code))
                {
                    SIIniFile.SetLocalSysParam(GParam.IniSectionName, "fail_code", retInfo.fail_code, GParam.ResultIniFullName);
                }
                if (!string.IsNullOrEmpty(retInfo.fail_reason))
                {
                    SIIniFile.SetLocalSysParam(GParam.IniSectionName, "fail_reason", retInfo.fail_reason, GParam.ResultIniFullName);
                }
                if (retInfo.is_success.Trim().ToUpper() == "Y")
                {
                    if (!string.IsNullOrEmpty(jdr.trade_no))
                    {
                        _trade_no = jdr.trade_no;
                    }
                    _promotionAmount = jdr.promotionAmount;
                    _isCancel = false;
                }
            }
            catch(Exception ex)
            {
                // Any exception writes code error. A WebException other than a refused connection
                // or a failed name lookup replaces it with 10003. So an unreachable server leaves
                // error, while other network failures leave 10003, and msg holds the exception
                // text.
                SIIniFile.SetLocalSysParam(GParam.IniSectionName, "code", "error", GParam.ResultIniFullName);
                if(ex is System.Net.WebException)
                {
                    System.Net.WebException exx = (System.Net.WebException)ex;
                    if (exx.Status == WebExceptionStatus.ConnectFailure || exx.Status == WebExceptionStatus.NameResolutionFailure)
                    {
                        
                    }
                    else
                    {
                        SIIniFile.SetLocalSysParam(GParam.IniSectionName, "code", "10003", GParam.ResultIniFullName);
                    }
                }
                
                SIIniFile.SetLocalSysParam(GParam.IniSectionName, "msg", ex.Message, GParam.ResultIniFullName);
                GLog.WLog("CreatePayOnly ex:" + MU.GED(ex));
            }
        }
        private void splitInput2014(string inputstr)
        {
            // The argument string holds four fields separated by [sp]: merchant_no, md5key, amount
            // and server_ip, e.g. M1[sp]K1[sp]12.50[sp]host. Fewer than four fields throws
            // IndexOutOfRangeException, which FrmMain_Load catches before ending the run.
            string[] str_array = inputstr.Split(new string[] { "[sp]" }, StringSplitOptions.None);

            payinfo.merchant_no = str_array[0];
            payinfo.md5key = str_array[1];
            payinfo.amount = str_array[2];
            payinfo.server_ip = str_array[3];
        }
        private void splitInput2016(string inputstr)
        {
            // Each line is matched by its lower-cased start against app_id, total_amount, trade_no
            // and server_ip, and GetKValue supplies the value. app_id fills merchant_no. Unknown
            // lines are ignored, and a later duplicate overwrites an earlier one.
            string[] str_array = inputstr.Split(new string[] { "\n" }, StringSplitOptions.None);
            foreach (string d in str_array)
            {
                if (d.ToLower().StartsWith("app_id"))
                {
                    payinfo.merchant_no = GetKValue(d);
                    continue;
                }
                if (d.ToLower().StartsWith("total_amount"))
                {
                    payinfo.amount = GetKValue(d);
                    continue;
                }
                if (d.ToLower().StartsWith("trade_no"))
                {
                    payinfo.trade_no = GetKValue(d);
                    continue;
                }
                if (d.ToLower().StartsWith("server_ip"))
                {
                    payinfo.server_ip = GetKValue(d);
                    continue;
                }
            }
        }
        private string GetKValue(string kv)
        {
            // Returns the text after the last =, so app_id=abc gives abc and k=a=b gives b. A
            // blank line, a line ending in = or a line without = gives an empty string.
            string v = string.Empty;
            if (string.IsNullOrEmpty(kv) || string.IsNullOrEmpty(kv.Trim()))
            {
                return v;
            }
            if (kv.Contains("="))
            {
                if (kv.Length == kv.LastIndexOf("=") + 1)
                {
                    return v;
                }
                v = kv.Substring(kv.LastIndexOf("=") + 1);
                return v;
            }
            return v;
        }
        #endregion

    }
}
