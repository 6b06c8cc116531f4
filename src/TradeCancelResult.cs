/*
 * Shape of the cancel reply that CancelCore deserializes. TransCancel checks retry_flag first,
 * treats code "10000" as success, and otherwise joins code, msg, sub_code and sub_msg into an
 * error text.
 */
using System.ServiceModel;

namespace AliV2CR
{
    public class AlipayV2CancelResult
    {
        public alipay_trade_cancel_response alipay_trade_cancel_response { get; set; }
        public string sign { get; set; }
    }
    public class alipay_trade_cancel_response
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string sub_code { get; set; }
        public string sub_msg { get; set; }
        public string trade_no { get; set; }
        public string out_trade_no { get; set; }
        public string retry_flag { get; set; }
        public string action { get; set; }
    }
}
