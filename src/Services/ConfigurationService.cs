/*
 * Picks the backend URL for a sign-in from the login name and builds the user agent string.
 * SetConfigurationBasedOnUser splits the full user name into a prefix and a suffix and tries each
 * part, lower-cased, as a key. For each key it derives a 32-byte scrypt key and tries to
 * AES-decrypt each Base64 entry of the endpoints array; the first result that starts with "http"
 * becomes the backend URL. The matching part becomes CurrentEndpoint and the other part becomes
 * the login's UserName. When nothing matches, the default URL is used and both CurrentEndpoint and
 * UserName are set to null.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Logger = NLog.Logger;
using LogManager = NLog.LogManager;
using Bradenix.Models;
using CryptSharp.Utility;

namespace Bradenix.Services
{
    public class ConfigurationService : IConfigurationService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly byte[] Salt = Encoding.ASCII.GetBytes("SCRYPT_SALT_PLACEHOLDER");
        private readonly byte[] InitializationVector = Encoding.ASCII.GetBytes("IV_PLACEHOLDER__");
        private readonly string _versionNumber;
        private readonly string _productIdentifier;

        private string _currentEndpoint;
        public string BackendUrl { get; private set; }

        public string CurrentEndpoint
        {
            get
            {
                return _currentEndpoint;
            }
            private set
            {
                _currentEndpoint = value;
                Logger.Debug("Using endpoint {0}", _currentEndpoint);
            }
        }

        public string CurrentOrDefaultEndpoint
        {
            get
            {
                if (!string.IsNullOrEmpty(CurrentEndpoint))
                {
                    return CurrentEndpoint;
                }
                else
                {
                    // Returns the default key whenever no endpoint has been matched, including
                    // before SetConfigurationBasedOnUser has run.
                    return DEFAULT_ENDPOINT_KEY;
                }
            }
        }

        public string UserAgent 
        {
            get
            {
                // For example, product "abc" and version "1.2" give "abc-WIN-1.2".
                return  _productIdentifier + "-WIN-" + _versionNumber;
            }
        }

        private readonly string[] Endpoints;

        private const string DEFAULT_ENDPOINT_URL = "https://alerts-backend.example/";
        private const string DEFAULT_ENDPOINT_KEY = "bradenix";

        public ConfigurationService(string productIdentifier, string versionNumber, string[] endpoints)
        {
            _productIdentifier = productIdentifier;
            _versionNumber = versionNumber;
            Endpoints = endpoints;
        }

        public void SetConfigurationBasedOnUser(LoginModel loginModel)
        {
            var result = GetEndpointAndUsername(loginModel);
            CurrentEndpoint = result.Item1;
            BackendUrl = result.Item2;
            // Overwrites the login's user name with the part that was not used as the key, or with
            // null when no key matched.
            loginModel.UserName = result.Item3;
        }

        private Tuple<string, string, string> GetEndpointAndUsername(LoginModel loginModel)
        {
            if (!loginModel.FullUserNameHasEndpoint())
            {
                return Tuple.Create((string)null, DEFAULT_ENDPOINT_URL, (string)null);
            }
           
            var prefix = loginModel.FullUserNamePrefix;
            var suffix = loginModel.FullUserNameSuffix;

            string validatedUrl;
            // The prefix is tried first, so when both parts would decrypt an endpoint, the prefix
            // wins and the suffix becomes the user name.
            if ((validatedUrl = ValidateCustomUrl(prefix.ToLowerInvariant())) != null)
            {
                return Tuple.Create(prefix.ToLowerInvariant(), validatedUrl, suffix);
            }

            if ((validatedUrl = ValidateCustomUrl(suffix.ToLowerInvariant())) != null)
            {
                return Tuple.Create(suffix.ToLowerInvariant(), validatedUrl, prefix);
            }

            return Tuple.Create((string)null, DEFAULT_ENDPOINT_URL, (string)null);
        }

        private string ValidateCustomUrl(string key)
        {
            // A null or empty part returns before scrypt runs.
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }

            byte[] secret;
            try
            {
                secret = GenerateSecret(Salt, key);
            }
            catch (Exception)
            {
                // Any failure while deriving the key counts as no match for this part.
                return null;
            }
            

            foreach (var endpoint in Endpoints)
            {
                string url;
                // Endpoints are tried in array order. With a wrong key, decryption either throws,
                // which GenerateUrl catches, or yields text that fails the "http" check.
                if ((url = GenerateUrl(secret, endpoint)) != null)
                {
                    return url;
                }
            }

            return null;
        }

        private string GenerateUrl(byte[] secret, string encodedEndpoint)
        {
            byte[] data;
            string url;
            try
            {
                data = Convert.FromBase64String(encodedEndpoint);
                url = Decrypt(data, secret);
            }
            catch (Exception)
            {
                return null;
            }

            // The "http" prefix check separates a real decryption from bytes that happened to end
            // in valid padding.
            if (url == null || !url.StartsWith("http"))
            {
                return null;
            }

            return url;
        }

        private byte[] GenerateSecret(byte[] salt, string key)
        {
            // The key text is encoded as ASCII and passed to scrypt with N=16384, r=8 and p=1. The
            // 32-byte output matches the 256-bit AES key size set in Decrypt.
            return SCrypt.ComputeDerivedKey(Encoding.ASCII.GetBytes(key), salt, 16384, 8, 1, null, 32);
        }

        private string Decrypt(byte[] cipherText, byte[] secret)
        {
            string plaintext = null;
            using (var rijAlg = new AesManaged())
            {
                rijAlg.Mode = CipherMode.CBC;
                rijAlg.Padding = PaddingMode.PKCS7;
                rijAlg.KeySize = 256;

                // Uses the InitializationVector field as the CBC IV, with the scrypt output as the
                // key.
                ICryptoTransform decryptor = rijAlg.CreateDecryptor(secret, InitializationVector);

                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                {
                    // StreamReader decodes the decrypted bytes as UTF-8 unless a byte order mark
                    // says otherwise.
                    plaintext = srDecrypt.ReadToEnd();
                }
            }

            return plaintext;
        }
    }
}
