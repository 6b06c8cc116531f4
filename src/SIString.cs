/*
 * Number parsing that never throws: input values come as text from files and the form.
 */
namespace AliV2CR
{
    public static class SIString
    {
        public static int TryInt(string s, int fallback)
        {
            int v;
            return int.TryParse(s == null ? "" : s.Trim(), out v) ? v : fallback;
        }

        /// <summary>
        /// 0 for what is not a number.
        /// </summary>
        public static decimal TryDec(string s)
        {
            decimal v;
            return decimal.TryParse(s == null ? "" : s.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0m;
        }
    }
}
