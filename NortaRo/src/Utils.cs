/*
 * Static helpers: hardware identifiers read through WMI, lowercase hex SHA-1 and MD5 digests of
 * UTF-8 text, and RSA decryption of Base64 data with a PEM public key. The key path runs from PEM
 * text to its Base64 SubjectPublicKeyInfo, then to an XML RSAKeyValue, an RSACryptoServiceProvider
 * and finally a BouncyCastle key, which decryptByPublicKey uses with PKCS#1 v1.5 padding.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace NortaRo
{
    public class Utils
    {

        //硬盘序列号
        public static string GetHddSerial()
        {
            // Returns the first non-empty disk serial with spaces turned into hyphens, or an empty
            // string when no disk is listed.
            string HDid = "";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject wmi in searcher.Get())
            {
                HDid = wmi["SerialNumber"].ToString();
                if (!string.IsNullOrEmpty(HDid))
                {
                    break;
                }
            }
            return HDid.Replace(" ", "-");//返回HDid
        }

        public static string GetCpuId()
        {
            // Returns the first non-empty ProcessorId, trimmed, or an empty string when none is
            // returned.
            string cpuId = "";//用来存储cpu序列号的字符变量

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            foreach (ManagementObject wmi in searcher.Get())
            {
                cpuId = wmi["ProcessorId"].ToString();
                if (!string.IsNullOrEmpty(cpuId))
                {
                    break;
                }
            }
            return cpuId.Trim();//返回CPUID
        }

        public static string GetSha1String(string input)
        {
            // Null or empty input gives an empty string rather than the digest of zero bytes;
            // otherwise the result is 40 lowercase hex characters.
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            SHA1 sha1 = SHA1.Create();
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);

            byte[] hash = sha1.ComputeHash(inputBytes);

            // 将哈希值转换为十六进制格式的字符串
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2"));//换算成16进制时，A～F是小写的
            }

            // 返回SHA-1加密后的字符串
            return sb.ToString();
        }

        /// <summary>
        /// 使用系统自带的MD5
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string GetMd5String(string input)
        {
            // Same steps as GetSha1String but with MD5, giving 32 lowercase hex characters.
            if (string.IsNullOrEmpty(input))
                return string.Empty;

            MD5 md5 = MD5.Create();
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);

            byte[] hash = md5.ComputeHash(inputBytes);

            // 将哈希值转换为十六进制格式的字符串
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2"));//换算成16进制时，A～F是小写的
            }

            // 返回MD5后的字符串
            return sb.ToString();
        }

        /// <summary>
        /// 公钥解密
        /// </summary>
        /// <param name="data"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static byte[] decryptByPublicKey(string data, string key)
        {
            key.Trim();
            AsymmetricKeyParameter publicKey = DotNetUtilities.GetRsaPublicKey(LoadPublicKey(key));
            IBufferedCipher c = CipherUtilities.GetCipher("RSA/ECB/PKCS1Padding");
            // Passing false selects decryption; with a public key this recovers data produced with
            // the matching private key, one RSA block at a time.
            c.Init(false, publicKey);
            byte[] dataBytes = Convert.FromBase64String(data);
            return c.DoFinal(dataBytes);
        }

        /// <summary>
        /// 加载公钥
        /// </summary>
        /// <param name="publicKeyPem"></param>
        /// <returns></returns>
        private static RSACryptoServiceProvider LoadPublicKey(string publicKeyPem)
        {
            // Strips the PEM armour and line breaks, leaving only the Base64 body.
            publicKeyPem = publicKeyPem.Replace("-----BEGIN PUBLIC KEY-----", "")
                .Replace("-----END PUBLIC KEY-----", "").Replace("\r", "").Replace("\n", "").Trim();

            //.Net 使用Base64解码
            string dotnetPubKey = RSAPublicKeyJava2DotNet(publicKeyPem);

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(dotnetPubKey);

            return rsa;
        }

        /// <summary>
        /// PKCS#1格式(X.509)的RSA公钥转换成.NET的XML字符串
        /// </summary>
        /// <param name="publicKey"></param>
        /// <returns></returns>
        private static string RSAPublicKeyJava2DotNet(string publicKey)
        {
            // PublicKeyFactory reads the DER SubjectPublicKeyInfo, and the cast throws for keys
            // that are not RSA. ToByteArrayUnsigned drops the sign byte a BigInteger can carry,
            // giving the plain big-endian values the XML format uses.
            RsaKeyParameters publicKeyParam = (RsaKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
            return string.Format("<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent></RSAKeyValue>",
            Convert.ToBase64String(publicKeyParam.Modulus.ToByteArrayUnsigned()),
            Convert.ToBase64String(publicKeyParam.Exponent.ToByteArrayUnsigned()));
        }

    }
}
