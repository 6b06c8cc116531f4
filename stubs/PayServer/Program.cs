/*
 * Stand-in for the payment server, which is outside and not to be had here. A console program on
 * 127.0.0.1 at the port on its command line (GParam.serverPort when none) that keeps its trades in
 * memory and answers every POST from its trade table and the request. Each body binds to JdPayInfo;
 * request_data is decrypted with the crypto stand-in by the routine pair that version names, into
 * merchant_no, md5key, seed (the buyer's code), order_no and amount.
 * Rules: a sale of more than WaitAbove, and every precreate, waits for the buyer (status 1) until
 * it has been queried BuyerQueries times, then is paid (status 2); other sales are paid at once.
 * Endpoints are listed in README.md.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using AliV2CR;
using EvmetorWxpayWCF;
using Newtonsoft.Json;

namespace PayServer
{
    class Trade
    {
        public JdResponseData data = new JdResponseData();
        public decimal amount;
        public decimal refunded;
        public int queriesLeft;
    }

    class Program
    {
        const decimal WaitAbove = 100m;
        const int BuyerQueries = 2;

        static Dictionary<string, Trade> trades = new Dictionary<string, Trade>();
        static int lastNo = 0;
        static string baseUrl;

        static void Main(string[] args)
        {
            baseUrl = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : GParam.serverPort.ToString()) + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("listening on " + baseUrl);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                object reply;
                try
                {
                    reply = Answer(ctx.Request.Url.AbsolutePath, JsonConvert.DeserializeObject<JdPayInfo>(body));
                }
                catch (Exception ex)
                {
                    reply = Refuse("SYSTEM_ERROR", ex.Message);
                }
                string json = reply == null ? "" : JsonConvert.SerializeObject(reply);
                Console.WriteLine(ctx.Request.Url.AbsolutePath + " " + json);
                ctx.Response.StatusCode = reply == null ? 404 : 200;
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        static object Answer(string path, JdPayInfo req)
        {
            StringBuilder plain = new StringBuilder(2048);
            if (req.version == RsaHelper.Version2016)
            {
                RsaHelper.LibDataDecrypt(req.request_data, plain, 2048);
            }
            else
            {
                RsaHelper.RsaDecrypt(req.request_data, plain, 2048);
            }
            string[] f = plain.ToString().Split(new string[] { "[sp]" }, StringSplitOptions.None);
            if (f.Length != 5)
            {
                return Refuse("DECRYPT_FAILED", "request_data无法解密");
            }
            string seed = f[2], order_no = f[3];
            decimal amount = SIString.TryDec(f[4]);
            Trade t;
            trades.TryGetValue(order_no, out t);
            switch (path)
            {
                case "/jdpay/pay":
                case "/jdpay/precreate":
                    bool precreate = path == "/jdpay/precreate";
                    if (!precreate && !Regex.IsMatch(seed, @"^\d{16,24}$"))
                        return Refuse("INVALID_AUTH_CODE", "付款码无效");
                    if (amount <= 0)
                        return Refuse("INVALID_AMOUNT", "金额必须大于0");
                    if (order_no == "" || t != null)
                        return Refuse("ORDER_NO_USED", "商户单号为空或已使用");
                    t = new Trade();
                    t.amount = amount;
                    t.data.order_no = order_no;
                    t.data.trade_no = DateTime.Now.ToString("yyyyMMdd") + (++lastNo).ToString("D8");
                    t.data.promotionAmount = "0";
                    t.data.status = precreate || amount > WaitAbove ? 1 : 2;
                    t.queriesLeft = BuyerQueries;
                    if (precreate)
                        t.data.qrcode = baseUrl + "qr/" + t.data.trade_no;
                    trades[order_no] = t;
                    return Accept(t.data);
                case "/jdpay/query":
                    if (t == null)
                        return Refuse("TRADE_NOT_EXIST", "交易不存在");
                    if (t.data.status == 1 && --t.queriesLeft <= 0)
                        t.data.status = 2;
                    return Accept(t.data);
                case "/jdpay/refund":
                    foreach (Trade x in trades.Values)
                        if (!string.IsNullOrEmpty(req.trade_no) && x.data.trade_no == req.trade_no)
                            t = x;
                    if (t == null)
                        return Refuse("TRADE_NOT_EXIST", "交易不存在");
                    if (t.data.status != 2)
                        return Refuse("TRADE_NOT_PAID", "交易未支付");
                    if (amount <= 0 || amount > t.amount - t.refunded)
                        return Refuse("REFUND_AMT_EXCEED", "退款金额超过可退金额");
                    t.refunded += amount;
                    t.data.refund_id = req.refund_no + "-" + (++lastNo);
                    return Accept(t.data);
                case "/jdpay/AlipayV2cancel":
                    alipay_trade_cancel_response c = new alipay_trade_cancel_response();
                    c.out_trade_no = order_no;
                    if (t == null)
                    {
                        c.code = "40004";
                        c.msg = "Business Failed";
                        c.sub_code = "ACQ.TRADE_NOT_EXIST";
                        c.sub_msg = "交易不存在";
                    }
                    else
                    {
                        c.code = "10000";
                        c.msg = "Success";
                        c.trade_no = t.data.trade_no;
                        c.retry_flag = "N";
                        c.action = t.data.status == 2 ? "refund" : "close";
                        if (t.data.status == 2)
                            t.refunded = t.amount;
                        t.data.status = 3;
                    }
                    return new AlipayV2CancelResult() { alipay_trade_cancel_response = c };
            }
            return null;
        }

        static JdPayRetInfo Accept(JdResponseData data)
        {
            return new JdPayRetInfo() { is_success = "Y", data = data };
        }

        static JdPayRetInfo Refuse(string code, string reason)
        {
            return new JdPayRetInfo() { is_success = "N", fail_code = code, fail_reason = reason };
        }
    }
}
