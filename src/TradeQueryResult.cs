/*
 * Shape of a trade-query reply: code fields, trade status and amounts nested under
 * alipay_trade_query_response, beside a sign. The amounts arrive as strings and are not converted
 * here, so any arithmetic on them needs its own parsing.
 */
using System.ServiceModel;

namespace AliV2CR
{
    public class TradeQueryResult
    {
        public alipay_trade_query_response alipay_trade_query_response { get; set; }
        public string sign { get; set; }
    }
    public class alipay_trade_query_response
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string sub_code { get; set; }
        public string sub_msg { get; set; }
        public string trade_no { get; set; }
        public string out_trade_no { get; set; }
        public string open_id { get; set; }

        public string trade_status { get; set; }

        public string total_amount { get; set; }

        public string receipt_amount { get; set; }
        public string promotionAmount { get; set; }
    }
}
