/*
 * Encrypts and posts BI payloads, and provides the cipher and protobuf helpers behind that.
 * PayloadUploader serializes a report with ProtoBuffer, encrypts the bytes with CreateCode2 keyed
 * by the track id, and posts the serialized envelope. CryptoURLHelper derives the AES key and IV
 * from a byte array by reversing it and repeating its bytes, so the same input always yields the
 * same key and IV. GetCode and CreateCode take that array from InitHeader, and the Code2 pair from
 * the UTF-8 bytes of a caller string. The AES helpers report failure as empty strings or null
 * rather than exceptions.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using BusinessIntelligence.ProtoBuf;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using Microsoft.Win32;

namespace BusinessIntelligenceTransfer.Uploader
{
    /// <summary>
    /// Sends one payload to the upload address: a BITrackingClientEncryptedData envelope whose
    /// Package is the serialized payload encrypted with the track id. A 2xx answer deletes the
    /// .abi file the payload came from.
    /// </summary>
    internal sealed class PayloadUploader : IDisposable
    {
        /// <summary>
        /// Each uploader owns one HttpClient, disposed with it; the send methods create a new
        /// uploader per file.
        /// </summary>
        private HttpClient _httpClient = new HttpClient();

        public BIUploadStatus SendBIPayLoad(BITrackingClientReportData payload, string abiFile, string trackId)
        {
            try
            {
                BITrackingClientEncryptedData envelope = new BITrackingClientEncryptedData(1);
                // The chosen value is also the encryption input, so decrypting Package with
                // GetCode2 requires this same string.
                envelope.Track_ID = string.IsNullOrEmpty(trackId) ? payload.Track_ID : trackId;
                using (CryptoURLHelper crypto = new CryptoURLHelper())
                {
                    envelope.Package = crypto.CreateCode2(ProtoBuffer.ProtoSerialize(payload), envelope.Track_ID);
                }
                using (ByteArrayContent content = new ByteArrayContent(ProtoBuffer.ProtoSerialize(envelope)))
                using (HttpResponseMessage response = _httpClient.PostAsync(BusinessIntelligenceUploader.Context.UploadAddress, content).Result)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return BIUploadStatus.Fail;
                    }
                }
                // If File.Delete throws, the catch reports Fail even though the post has already
                // succeeded.
                File.Delete(abiFile);
                return BIUploadStatus.Success;
            }
            catch (Exception)
            {
                return BIUploadStatus.Fail;
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    internal sealed class CryptoURLHelper : IDisposable
    {
        private byte[] InitHeader = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Base64-decodes source, AES-decrypts it with the InitHeader-derived key, and returns
        /// UTF-8 text. Bad Base64 or a failed decryption gives string.Empty.
        /// </summary>
        public string GetCode(string source)
        {
            string strResult = string.Empty;
            try
            {
                byte[] encrypted = Convert.FromBase64String(source);
                byte[] decryptedRes = AESDecrypt(encrypted, InitHeader.Reverse().ToArray());

                strResult = Encoding.UTF8.GetString(decryptedRes);
            }
            catch
            {
                return (string.Empty);
            }
            return (strResult);
        }

        /// <summary>
        /// The inverse of GetCode, so GetCode(CreateCode(s)) returns s.
        /// </summary>
        public string CreateCode(string url)
        {
            string strResult = string.Empty;
            try
            {
                byte[] sourceBytes = Encoding.UTF8.GetBytes(url);

                strResult = Convert.ToBase64String(AESEncrypt(sourceBytes, InitHeader.Reverse().ToArray()));
            }
            catch
            {
                return (string.Empty);
            }
            return (strResult);
        }

        /// <summary>
        /// 代碼2解密(for抽換target site)
        /// </summary>
        /// <param name="source"></param>
        /// <param name="IH"></param>
        /// <returns></returns>
        public byte[] GetCode2(string source, string IH)
        {
            byte[] decryptedBytes = null;
            byte[] ivAry = Encoding.UTF8.GetBytes(IH);
            try
            {
                byte[] encrypted = Convert.FromBase64String(source);
                decryptedBytes = AESDecrypt(encrypted, ivAry);
            }
            catch
            {
                return null;
            }
            return decryptedBytes;
        }

        /// <summary>
        /// 代碼2加密(for抽換target site)
        /// </summary>
        /// <param name="data"></param>
        /// <param name="IH"></param>
        /// <returns></returns>
        public string CreateCode2(byte[] data, string IH)
        {
            string strResult = String.Empty;
            byte[] ivAry = Encoding.UTF8.GetBytes(IH);
            try
            {
                strResult = Convert.ToBase64String(AESEncrypt(data, ivAry));
            }
            catch
            {
                return (string.Empty);
            }
            return (strResult);
        }

        /// <summary>
        /// RSA非對稱式加密
        /// </summary>
        /// <param name="publicKey"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        public string RSAEncrypt(string publicKey, string content)
        {
            RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider();
            rsaProvider.FromXmlString(publicKey);
            byte[] plainBytes = Encoding.UTF8.GetBytes(content);
            byte[] cipherBytes = rsaProvider.Encrypt(plainBytes, false);

            return Convert.ToBase64String(cipherBytes);
        }

        /// <summary>
        /// RSA非對稱式解密
        /// </summary>
        /// <param name="privateKey"></param>
        /// <param name="encryptedContent"></param>
        /// <returns></returns>
        public string RSADecrypt(string privateKey, string encryptedContent)
        {
            RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider();
            rsaProvider.FromXmlString(privateKey);
            byte[] encryptedBytes = Convert.FromBase64String(encryptedContent);
            byte[] plainBytes = rsaProvider.Decrypt(encryptedBytes, false);

            return Encoding.UTF8.GetString(plainBytes);
        }

        /// <summary>
        /// Aes.Create defaults to CBC with PKCS7 padding, and the 32-byte key selects AES-256. Key
        /// and IV depend only on key, so equal inputs give equal ciphertexts.
        /// </summary>
        private byte[] AESEncrypt(byte[] source, byte[] key)
        {
            byte[] encrypted;
            using (Aes aesAlg = Aes.Create())
            {
                byte[] aesKey = new byte[32];
                byte[] aesIV = new byte[16];
                GenerateKeyIV(key, aesKey, aesIV);

                
                using (ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesKey, aesIV))
                {
                    encrypted = PerformCryptography(encryptor, source);
                }
            }

            return encrypted;
        }

        private byte[] AESDecrypt(byte[] encrypted, byte[] key)
        {
            byte[] decrypted;
            using (Aes aesAlg = Aes.Create())
            {
                byte[] aesKey = new byte[32];
                byte[] aesIV = new byte[16];
                GenerateKeyIV(key, aesKey, aesIV);

                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesKey, aesIV))
                {
                    decrypted = PerformCryptography(decryptor, encrypted);
                }
            }

            return decrypted;
        }

        /// <summary>
        /// The IV is the first 16 bytes of the reversed input, so a 20-byte input gives its last 16
        /// bytes in reverse order. Shorter input repeats cyclically: "abc" reverses to c,b,a and
        /// fills the IV as c,b,a,c,b,a… The key holds the IV at 0–15 and again at 15–30, so byte 15
        /// becomes IV[0] and byte 31 stays zero.
        /// </summary>
        private void GenerateKeyIV(byte[] key, byte[] aesKey, byte[] aesIV)
        {
            byte[] r_key = key.Reverse().ToArray();
            if (r_key.Length >= 16)
            {
                Array.Copy(r_key, aesIV, 16);
            }
            else //(r_key.Length < 16)
            {
                for (int i = 0; i < 16; i++)
                {
                    aesIV[i] = (r_key[i % r_key.Length]);
                }
            }
                ////create aesKey
                Array.Copy(aesIV, aesKey, 16);
                Array.Copy(aesIV, 0, aesKey, 15, 16);
        }

        /// <summary>
        /// FlushFinalBlock writes the padded last block when encrypting and checks and strips
        /// padding when decrypting. Any failure, such as bad padding from a wrong key, is swallowed
        /// and null is returned.
        /// </summary>
        private byte[] PerformCryptography(ICryptoTransform cryptoTransform, byte[] data)
        {
            byte[] destination = null;
            using (var memStream = new MemoryStream())
            {
                try
                {
                    using (var cryptStream = new CryptoStream(memStream, cryptoTransform, CryptoStreamMode.Write))
                    {
                        cryptStream.Write(data, 0, data.Length);
                        cryptStream.FlushFinalBlock();

                        destination = memStream.ToArray();
                    }
                }
                catch
                {
                }
            }
            return destination;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }

    internal sealed class ProtoBuffer
    {
        /// <summary>
        /// These locks are separate from the ones in ProtobufSerializer, so calls through the two
        /// helpers are not serialized against each other.
        /// </summary>
        private static object Serializelocker = new object();
        private static object Deserializelocker = new object();

        /// <summary>
        /// Returns null for a null record or a serialization error; PayloadUploader uses it for
        /// both the payload and the envelope.
        /// </summary>
        internal static byte[] ProtoSerialize<T>(T record) where T : class
        {
            if (record == null)
                return null;
            try
            {
                lock (Serializelocker)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Serialize call: Protocol Serializer (T -> byte[])
                        ProtoBuf.Serializer.Serialize<T>(ms, record);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        internal static T ProtoDeserialize<T>(byte[] data) where T : class
        {
            if (data == null)
                return default(T);
            try
            {
                lock (Deserializelocker)
                {
                    T result = default(T);
                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        // Deserialize call: Protocol Serializer (byte[] -> T)
                        result = ProtoBuf.Serializer.Deserialize<T>(ms);
                    }
                    return result;
                }
            }
            catch (Exception)
            {
            }
            return default(T);
        }
    }
}
