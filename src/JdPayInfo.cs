/*
 * Carries every parameter of one payment request between the main form and the wait dialog.
 * FrmMain fills a single static instance from the input and INI files. Its MakeModel takes a
 * ShallowCopy, packs the key fields into request_data and blanks them on the copy. The copy is
 * what gets serialized and sent.
 */
using System;

namespace AliV2CR
{
    public class JdPayInfo
    {
        /// <summary>
        /// A public field rather than a property, which Newtonsoft.Json still serializes. MakeModel
        /// sets it on the copy only.
        /// </summary>
        public string version;

        public String app_name { get; set; }

        public String app_ver { get; set; }

        public String source_id { get; set; }

        public String source_type { get; set; }

        public String qrcode { get; set; }

        public String route { get; set; }

        public String source_info { get; set; }

        public String expire { get; set; }

        public String request_time { get; set; }

        public String attach { get; set; }

        public String extra_info { get; set; }

        public String md5key { get; set; }

        public String merchant_no { get; set; }

        public String seed { get; set; }

        public String amount { get; set; }

        public String trade_describle { get; set; }

        public String order_no { get; set; }

        public String trade_name { get; set; }

        public String sub_mer { get; set; }

        public String flow_no { get; set; }

        public String branch_no { get; set; }

        public String softdog_id { get; set; }

        public String devices_id { get; set; }

        public String request_data { get; set; }

        public String sell_way { get; set; }

        public String trade_no { get; set; }

        public String payc_ver { get; set; }

        public String refund_no { get; set; }

        public String server_ip { get; set; }

        public String startInfo { get; set; }

        public String prePayInfo { get; set; }

        public String waitInfo { get; set; }

        public String expProcess { get; set; }

        public String expNotify { get; set; }

        public String notify_url { get; set; }

        public String term_no { get; set; }

        public String auth_code { get; set; }

        public string refund_reason { get; set; }

        public String product_code { get; set; }

        /// <summary>
        /// MemberwiseClone copies every field, and all of them are strings. Reassigning a field on
        /// the copy therefore leaves the original untouched, which MakeModel relies on when it
        /// blanks merchant_no, md5key, seed, amount and order_no.
        /// </summary>
        public JdPayInfo ShallowCopy()
        {
            return (JdPayInfo)this.MemberwiseClone();
        }

    }
}
