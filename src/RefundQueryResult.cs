/*
 * Mirrors a refund-query reply, whose body sits under a key named after the method next to a sign.
 * The property names equal the JSON keys, so Newtonsoft.Json binds them without attributes.
 */
using System.ServiceModel;

namespace AliV2CR
{
    public class RefundQueryResult
    {
        public alipay_trade_fastpay_refund_query_response alipay_trade_fastpay_refund_query_response { get; set; }
        public string sign { get; set; }
    }
    public class alipay_trade_fastpay_refund_query_response
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string sub_code { get; set; }
        public string sub_msg { get; set; }
        public string trade_no { get; set; }
        public string out_trade_no { get; set; }
        public string out_request_no { get; set; } //申请退款时，传入的商户订单号
        public string refund_reason { get; set; }
        public string total_amount { get; set; }
        public string refund_amount { get; set; }
    }
}
