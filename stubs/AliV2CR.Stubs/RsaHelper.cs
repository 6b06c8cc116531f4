/*
 * Stand-in for the vendor's native crypto library, which cannot be had here. It keeps the calling
 * form of the library (a text in, a StringBuilder buffer and its size out) and does a real cipher
 * round trip with keys held here:
 * - the 2016 pair (LibVersion2, LibEncrypt) and LibDataDecrypt use AES-256-CBC, Base64 of IV and
 *   cipher text;
 * - the 2014 pair (LibVersion, RsaEncrypt) uses RSA with PKCS#1 v1.5 padding, and RsaDecrypt is
 *   the stand-in payment server's side of it.
 * The version routines write the tag of their pair, which the server reads to pick the decryption.
 * A buffer is left empty when the result does not decrypt or does not fit in its size.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace AliV2CR
{
    public static class RsaHelper
    {
        public const string Version2014 = "RsaEncrypt";
        public const string Version2016 = "LibEncrypt";

        static readonly byte[] AesKey = Convert.FromBase64String("NJ0rNIGfAXEWd+vM/VfE7trGW/juVjiOAd/XuWwBGsU=");
        const string RsaKey = "<RSAKeyValue><Modulus>pTMpljsahXy+Kilv0H8tiYKmAgHjsFiaUcgrlYjQ6YqXwXHhajCARCsK1rhEJiE5nNazGBOpEnWjg8ARGcVPow5REIUJw+XEahuOKTJbx0SBX4y8Sr20U5CPf8cmzmoRWnTprPUbKy5aVKZWR1xD0JXSyMFgFWm7U+j5nUqiYflwINbIw9SUzLKfyomeP/QmijkG2CPB/WCEY9pHMn+GQTIKV5/QQcilu1krFZT4PaveT39mF1U9O+PIR2HgnvC0iAbdf9WvPODpFpNkKqFX+Hbbg01he+27IAeABDseQ7R4dfMxTGXRNUAaNpeHhogeoRvXrVedf/NsATNt/U4xWQ==</Modulus><Exponent>AQAB</Exponent><P>2RsPBSRIWN1hJRCkYwLRDghGmmjGhrw3nTR3p1+1BrsEtYT0S270vCWMWZq+a4QRoKThi949ziOpf8/ltPfpN4/iEF7p6hJeF3TgbaYUutH8jcmBlaJ0b6znMefFMZ9Sr4AUPLrH+Yy5K7+sp/NT1CnjlLsTIYIS3JICMdSPOS8=</P><Q>wsuWojb06KaKecNKJWUOjjI2BbHcBrrp+732yXbN8XMwJqxYZ4ZCwYmwII9SsjpuwoJn92x/bSyhKRw8TMMVL+qHY7mnjPizQHG5FhpNPSj+/3rwlQPHBW+ZKoPh/7HDs/cpuFg2FSb9oV0o2thQheulPAGydmLHXg9V7S6nC/c=</Q><DP>wnJatIc3iOfWHwVVxhv6sy+0VI1s6bXftZwNYsn0b6/G2vDWgE1DQtP6bTKMQ+2IgDHMlKIbBuqn4AKKwNedeJcUqQbpSCzlOusCKxKp1F1IbpFAz40t7euVMfxcgEIrI2Z6OZ4shxSDsGw+rjngJdDStR4MV2GRlR3se0bedB8=</DP><DQ>YDyo7Pdtw8sTuthqt1LYABR6cBHQ/Fo34zGUzS+uy0z3SwP2oR7JuEhIBa4JUxhfRCWdK7YktlFIRcE3YU04GHYr8W71gkYUeRA2Ot8/ramlYZ7hYR1+pAbgiwqhCuxOHYlMyVB7V7Pttl0KJCSek6s59Q15l9dxW90DvKxBxz0=</DQ><InverseQ>Y3P4WTQKG8855/bkNyhZGnD/fmzz2StbSSXxxMKOt+k4bea9OtaeZbmQrLHaKkJdEmHQqCShNvc2kqcCk8ybpX7VDylWfXvFsvFUgLsk8O3XGZQxIkiQ/g5UjjB+wUaqVFJ9S4mHpbdIlt5lzUOC16xq1DowItDT/PO2IK5Uv9M=</InverseQ><D>B0iqNli3/D3zyu6CYsvSUvqftzCK7+UraLYatdn1qPAJ1Bp67EoXKoPhuakf2BtYhVtlQ7qAlrL5JeX7p9c7Tt7JIQe8o0nBaN969SlAD3+SjlP2OWI3GtG7TtCV6KP+MxU6+GIWQJRaoNp0rQQBOXRhrT6/4P6e2j3h3T2QZO44cH7NQ+W0/MOv4/x48H4Q9Ll2p9EtyUpQHaaGw3RVqO16cdYlHish4oBuJidtV6ev8AxWltuQIIMv24yFZCeOBJVCmhSeWOCxPIKxkmQY9DEFOJN4NEcX+/yi/sDTwbhjbjEvgDIPywZZKYZhQjXb6wuG7Ge3BFx0zahg/KxXwQ==</D></RSAKeyValue>";

        public static void LibVersion(StringBuilder outBuf, int outLen)
        {
            Put(outBuf, outLen, Version2014);
        }

        public static void LibVersion2(StringBuilder outBuf, int outLen)
        {
            Put(outBuf, outLen, Version2016);
        }

        public static void LibEncrypt(string plain, StringBuilder outBuf, int outLen)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = AesKey;
                aes.GenerateIV();
                byte[] data = Encoding.UTF8.GetBytes(plain);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                byte[] all = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(all, 0);
                cipher.CopyTo(all, aes.IV.Length);
                Put(outBuf, outLen, Convert.ToBase64String(all));
            }
        }

        public static void LibDataDecrypt(string cipherText, StringBuilder outBuf, int outLen)
        {
            string plain = null;
            try
            {
                byte[] all = Convert.FromBase64String(cipherText.Trim());
                using (Aes aes = Aes.Create())
                {
                    aes.Key = AesKey;
                    byte[] iv = new byte[aes.BlockSize / 8];
                    Array.Copy(all, iv, iv.Length);
                    aes.IV = iv;
                    plain = Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(all, iv.Length, all.Length - iv.Length));
                }
            }
            catch (Exception)
            {
            }
            Put(outBuf, outLen, plain);
        }

        public static void RsaEncrypt(string plain, StringBuilder outBuf, int outLen)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(RsaKey);
                Put(outBuf, outLen, Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(plain), false)));
            }
        }

        public static void RsaDecrypt(string cipherText, StringBuilder outBuf, int outLen)
        {
            string plain = null;
            try
            {
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(RsaKey);
                    plain = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(cipherText), false));
                }
            }
            catch (Exception)
            {
            }
            Put(outBuf, outLen, plain);
        }

        static void Put(StringBuilder outBuf, int outLen, string text)
        {
            outBuf.Clear();
            if (text != null && text.Length < outLen)
            {
                outBuf.Append(text);
            }
        }
    }
}
