using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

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
