/*
 * Shape of a trade-close reply. The JSON key comes from the property name
 * alipay_trade_close_response, so the differently named nested type does not affect binding.
 */
using System.ServiceModel;

namespace AliV2CR
{
    public class TradeCloseResult
    {
        public alipayopenpublictradeclose_response alipay_trade_close_response { get; set; }
        public string sign { get; set; }
    }
    public class alipayopenpublictradeclose_response
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string sub_code { get; set; }
        public string sub_msg { get; set; }
        public string sub_ali_order { get; set; }
        public string trade_no { get; set; }
        public string out_trade_no { get; set; }
    }
}
