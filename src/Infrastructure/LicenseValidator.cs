/*
 * Decides whether a license string covers the current request's host. Requests judged local pass
 * with no key. Otherwise every suffix of the lowercased host is hashed with Hashing.Hash and
 * compared with each line of the license. The first match ends the search.
 */
using System;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;

namespace Nop.Plugin.Payments.Satispay.Infrastructure
{
    public class LicenseValidator : ILicenseValidator
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public LicenseValidator(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public bool IsValid(string license)
        {
            var result = false;
            // Local requests are accepted before the license is read, so an empty license still
            // passes on them.
            if (IsLocalRequest())
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(license))
            {
                var hostName = _httpContextAccessor.HttpContext.Request.Host.Host.ToLowerInvariant();
                var domains = hostName.Split('.');
                for (var i = 0; i < domains.Length; ++i)
                {
                    // Suffixes are tried from longest to shortest. For example, "shop.example.com"
                    // tries "shop.example.com", then "example.com", then "com", so a key for a
                    // parent domain also covers its subdomains.
                    var subDomain = string.Join('.', domains.Skip(i).ToArray());
                    var hashed = Hashing.Hash(subDomain);

                    var keys = license.Split('\n');
                    foreach (var key in keys)
                    {
                        // Each line is trimmed, so keys pasted one per line with "\r\n" endings
                        // still match.
                        result = hashed == key.Trim();
                        if (result)
                        {
                            break;
                        }
                    }

                    if (result)
                    {
                        break;
                    }
                }
            }

            return result;
        }

        private bool IsLocalRequest()
        {
            var connection = _httpContextAccessor.HttpContext.Request.HttpContext.Connection;
            if (IsIpAddressSet(connection.RemoteIpAddress))
            {
                return IsIpAddressSet(connection.LocalIpAddress)
                    ? connection.RemoteIpAddress.Equals(connection.LocalIpAddress)
                    : IPAddress.IsLoopback(connection.RemoteIpAddress);
            }

            // A missing remote address, or one equal to "::1", counts as local.
            return true;
        }

        private static bool IsIpAddressSet(IPAddress address)
        {
            // The IPv6 loopback is treated the same as no address at all.
            return address != null && address.ToString() != IPAddress.IPv6Loopback.ToString();
        }
    }
}
