/*
 * Settings and outcome values shared by the main form and the wait dialog for one run. The file
 * names are plain names beside the executable; FrmMain builds the full names from them.
 */
namespace AliV2CR
{
    public static class GParam
    {
        public static string InputIniName = "AliV2CRin.ini";
        public static string ResultIniName = "AliV2CRout.ini";
        public static string InputTXTName = "AliV2CRin.txt";
        public static string LastQueryOrderIni = "AliV2CRquery.ini";

        public static string InputIniFullName = string.Empty;
        public static string ResultIniFullName = string.Empty;
        public static string InputTXTFullName = string.Empty;
        public static string LastQueryOrderIniFname = string.Empty;

        /// <summary>
        /// Section of every key in the input, result and pending-query INI files.
        /// </summary>
        public static string IniSectionName = "AliV2CR";

        /// <summary>
        /// 0 cashier flow, 2 precreate, 3 query, 4 QR image, 5 cancel, 6 create only.
        /// </summary>
        public static int interface_type = 0;

        public static string PayWayName = "支付宝";

        public static string argsStr = string.Empty;
        public static string InputTXTcontent = string.Empty;

        /// <summary>
        /// Random digits at the end of a trade number (INI random_no_len).
        /// </summary>
        public static int RandomNoLen = 3;

        /// <summary>
        /// "1" saves a precreate QR image under jd_qrcode.
        /// </summary>
        public static string gen_qrcode_img = "1";

        /// <summary>
        /// Port of the payment server at server_ip.
        /// </summary>
        public static int serverPort = 8088;

        public static string qrcode = string.Empty;
        public static string trade_status = string.Empty;
        public static string cancel_err_msg = string.Empty;
    }
}
