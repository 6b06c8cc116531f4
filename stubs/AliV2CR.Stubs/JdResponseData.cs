/*
 * Stand-in for EvmetorWxpayWCF.JdResponseData, the data part of the payment server's reply, which
 * is not to be had here. status: 1 waits for the buyer, 2 is paid, 3 is closed.
 */
namespace EvmetorWxpayWCF
{
    public class JdResponseData
    {
        public string trade_no { get; set; }

        public string order_no { get; set; }

        public int status { get; set; }

        public string promotionAmount { get; set; }

        public string qrcode { get; set; }

        public string refund_id { get; set; }
    }
}
