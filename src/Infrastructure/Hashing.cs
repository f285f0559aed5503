/*
 * Computes a license key for a host name: it builds a fixed UTF-8 sentence with the host name in
 * it, hashes the sentence with SHA-256 and returns the hash as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Nop.Plugin.Payments.Satispay.Infrastructure
{
    internal static class Hashing
    {
        public static string Hash(string hostName)
        {
            var encodingInstance = new UTF8Encoding();
            // The host name is the only varying part, so the same host always yields the same key.
            var messageBytes = encodingInstance.GetBytes($"This 4.4 satispay plugin is licensed by welvevan to {hostName} domain");
            var hashstring = new SHA256Managed();
            byte[] hash = hashstring.ComputeHash(messageBytes);
            string hashString = Convert.ToBase64String(hash);
            return hashString;
        }
    }
}
