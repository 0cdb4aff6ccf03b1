// The newer .NET APIs SetupWindow.cs calls, for net48.
using System.IO;
using System.Windows.Forms;

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit
    {
    }
}

namespace System.Security.Cryptography
{
    internal static class CryptographicOperations
    {
        public static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            if (left.Length != right.Length)
            {
                return false;
            }
            var difference = 0;
            for (var index = 0; index < left.Length; index++)
            {
                difference |= left[index] ^ right[index];
            }
            return difference == 0;
        }
    }
}

namespace EvsaFen
{
    using System;
    using System.Security.Cryptography;

    internal static class Net48Polyfills
    {
        extension(Math)
        {
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        }

        extension(Convert)
        {
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);

            public static byte[] FromHexString(string hex)
            {
                var bytes = new byte[hex.Length / 2];
                for (var index = 0; index < bytes.Length; index++)
                {
                    bytes[index] = Convert.ToByte(hex.Substring(index * 2, 2), 16);
                }
                return bytes;
            }
        }

        extension(SHA256)
        {
            public static byte[] HashData(byte[] data)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(data);
            }

            public static byte[] HashData(Stream stream)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(stream);
            }
        }

        extension(string text)
        {
            public bool EndsWith(char value) => text.Length > 0 && text[text.Length - 1] == value;
        }

        // net48 has no such property: the dialog's title stays Windows' own.
        extension(FolderBrowserDialog dialog)
        {
            public bool UseDescriptionForTitle
            {
                get => false;
                set { }
            }
        }
    }
}
