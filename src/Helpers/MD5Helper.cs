/*
 * Returns the MD5 digest of the input's UTF-8 bytes as 32 lowercase hex characters, two per byte.
 * A null input fails when the string is encoded.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace NorbeRex.Helpers;

static class MD5Helper
{
    public static string MD5Hash(string input)
    {
        using (MD5 md5 = MD5.Create())
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            byte[] hashBytes = md5.ComputeHash(inputBytes);

            // Convert the byte array to a hexadecimal string
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hashBytes)
            {
                sb.Append(b.ToString("x2"));
            }            
    
            return sb.ToString();
        }
    }
}
