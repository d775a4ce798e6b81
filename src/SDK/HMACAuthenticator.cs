/*
 * Signs each outgoing RestSharp request with two headers. X-Authenticate carries the key, a Unix
 * timestamp in seconds and a random 16-character nonce. X-Authenticate-Hash is a lowercase hex
 * HMAC-SHA1, keyed with the secret, over that same text extended with the HTTP method and the
 * request path. The secret itself is never put in a header.
 */
using System;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using RestSharp;
using RestSharp.Authenticators;

namespace taldario.AttachMe
{
    public class Authenticator : IAuthenticator
    {
        private String apiKey;
        private String apiSecret;

        public Authenticator(String apiKey, String apiSecret){
            this.apiKey = apiKey;
            this.apiSecret = apiSecret;
        }

        public void Authenticate(IRestClient client, IRestRequest request)
        {
            var timestamp = UnixTimeNow();
            var nonce = RandomString(16);

            // The {1:d} format writes the long as plain decimal digits with no separators.
            var authenticateHeader = String.Format("key={0};timestamp={1:d};nonce={2}", apiKey, timestamp, nonce);
            request.AddHeader("X-Authenticate", authenticateHeader);

            // The URI is built from the client's base address plus the request resource, so the
            // signed path is the one actually requested; LocalPath leaves out the query string, so
            // query parameters are not covered by the hash.
            var uri = client.BuildUri(request);

            // Method and path go only into the signed text, not into the header value sent.
            authenticateHeader = authenticateHeader + ";method=" + request.Method.ToString() + ";path=" + uri.LocalPath;
            var hash = CalculateHash(apiSecret, authenticateHeader);

            request.AddHeader("X-Authenticate-Hash", hash);
        }

        private long UnixTimeNow()
        {
            // The cast truncates fractional seconds.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }

        private string RandomString(int length)
        {
            const string VALID = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

            // A negative length gives an empty string instead of an exception.
            var randomBytes = new byte[Math.Max(length, 0)];
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(randomBytes);
            }

            // Each byte picks one of 62 characters by remainder, e.g. byte 65 gives 65 % 62 = 3,
            // which selects 'D'.
            var stringChars = randomBytes.Select(b => VALID[b % VALID.Length]).ToArray();
            var uniqueRandom = new String(stringChars);

            return uniqueRandom;
        }

        private string CalculateHash(string secret, string message)
        {
            var encoding = new System.Text.UTF8Encoding();
            var keyByte = encoding.GetBytes(secret);

            var hmacsha1 = new HMACSHA1(keyByte);

            var messageBytes = encoding.GetBytes(message);

            var hashmessage = ByteToString(hmacsha1.ComputeHash(messageBytes));

            // HMAC-SHA1 yields 20 bytes, so the result is always 40 lowercase hex characters.
            return hashmessage.ToLower();
        }


        private string ByteToString(byte[] buff)
        {
            string sbinary = "";
            for (int i = 0; i < buff.Length; i++)
            {
                // X2 writes two uppercase hex digits per byte, e.g. 10 becomes "0A", which keeps
                // the output fixed-width.
                sbinary += buff[i].ToString("X2");
            }

            return (sbinary);
        }
    }
}
