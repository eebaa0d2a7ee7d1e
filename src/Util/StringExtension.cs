using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Bradenix.Util
{
    public static class StringExtension
    {
        /// <summary>
        /// Null and empty text both give an empty SecureString.
        /// </summary>
        public static SecureString ToSecureString(this string value)
        {
            var secureString = new SecureString();
            foreach (var character in value ?? string.Empty)
            {
                secureString.AppendChar(character);
            }
            return secureString;
        }

        /// <summary>
        /// Null and empty secure strings both give an empty string.
        /// </summary>
        public static string ToInsecureString(this SecureString value)
        {
            if (value == null || value.Length == 0)
            {
                return string.Empty;
            }

            var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }

        /// <summary>
        /// Encrypts the text for the current Windows user (DPAPI), as Base64, so that it is not
        /// saved in plain text. Null and empty secure strings both give an empty string.
        /// </summary>
        public static string ToProtectedString(this SecureString value)
        {
            var text = value.ToInsecureString();
            return text.Length == 0 ? text : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Decrypts what ToProtectedString gave. Null and empty text both give an empty
        /// SecureString; other text that it did not give, such as a password that an earlier
        /// version saved in plain text, is taken as it is.
        /// </summary>
        public static SecureString UnprotectToSecureString(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value.ToSecureString();
            }

            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser)).ToSecureString();
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return value.ToSecureString();
            }
        }

        /// <summary>
        /// Returns the enum member whose [Description], or else whose name, equals the text.
        /// Throws ArgumentException when no member matches.
        /// </summary>
        public static T GetValueFromDescription<T>(string description) where T : struct
        {
            foreach (var field in typeof(T).GetFields())
            {
                if (!field.IsLiteral)
                {
                    continue;
                }

                var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
                if ((attribute != null && attribute.Description == description) || field.Name == description)
                {
                    return (T)field.GetValue(null);
                }
            }

            throw new ArgumentException($"No {typeof(T).Name} value has the description '{description}'.", nameof(description));
        }
    }
}
