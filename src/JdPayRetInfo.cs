/*
 * Reply to a create or query request: a success flag, failure code and reason, and the data
 * payload.
 */
using EvmetorWxpayWCF;

namespace AliV2CR
{
    public class JdPayRetInfo
    {
        public string is_success { get; set; }

        public string fail_code { get; set; }

        public string fail_reason { get; set; }

        public JdResponseData data { get; set; }

    }
}
