/*
 * Reads the signed-in user's details into a CookieDetails, either from an AuthenticationTicket or
 * from the claims on an HttpContext, and derives a base domain from a request host and user agent.
 * Both ParseCookie overloads start from a CookieDetails marked expired with no name. Both set
 * IsAnonymous by comparing the lower-cased name with "anonymous". GetBaseDomain works on the
 * dot-separated labels of the host and may return null, meaning no domain was chosen.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Policy;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanriDor.Security
{
    public class SecurityHelper
    {

        public static CookieDetails ParseCookie(AuthenticationTicket ticket)
        {
            // A null ticket yields IsValid false, IsExpired true and a null Name.
            CookieDetails cookieDetails = new CookieDetails() { Cookie = null, IsExpired = true, Name = null };
            if (ticket != null)
            {
                cookieDetails.IsValid = true;
                cookieDetails.Name = ticket.Principal.FindFirst(ClaimTypes.Name).Value;
                // ExpiresUtc is nullable, and comparing null with a date gives false, so a ticket
                // with no expiry counts as not expired.
                cookieDetails.IsExpired = ticket.Properties.ExpiresUtc < DateTime.UtcNow;
                cookieDetails.IsPersistent = ticket.Properties.IsPersistent;
                // An empty user-data claim is parsed as an empty JSON object instead.
                cookieDetails.UserData = JObject.Parse(string.IsNullOrEmpty(ticket.Principal.FindFirst(ClaimTypes.UserData).Value) ? "{ }" : ticket.Principal.FindFirst(ClaimTypes.UserData).Value);
                cookieDetails.IsAnonymous = cookieDetails.Name.ToLower() == "anonymous";
            }
            return cookieDetails;
        }

        public static CookieDetails ParseCookie(HttpContext context)
        {
            // Returns null only when the identity reports that it is not authenticated; the steps
            // after read the name, Expiration, IsPersistent and UserData claims directly.
            if (context.User?.Identity?.IsAuthenticated == false)
            {
                return null;
            }
            CookieDetails cookieDetails = new CookieDetails() { Cookie = null, IsExpired = true, Name = null };
            cookieDetails.IsValid = true;
            cookieDetails.Name = context.User.Identity.Name;
            cookieDetails.IsExpired = DateTime.Parse(context.User.FindFirst(ClaimTypes.Expiration).Value) < DateTime.UtcNow;
            bool ispersistent;
            // IsPersistent stays false when the claim text is not a boolean.
            if (bool.TryParse(context.User.FindFirst(ClaimTypes.IsPersistent).Value, out ispersistent))
                cookieDetails.IsPersistent = ispersistent;
            cookieDetails.UserData = JObject.Parse(context.User.FindFirst(ClaimTypes.UserData).Value);
            cookieDetails.IsAnonymous = cookieDetails.Name.ToLower() == "anonymous";
            // LoginDate is optional: when the claim is absent or cannot be parsed, the field keeps
            // DateTime's default; otherwise it is converted to UTC.
            var loginDate = context.User.Claims.FirstOrDefault(c => c.Type == "LoginDate");
            DateTime dtLoginDate;
            if (loginDate != null && DateTime.TryParse(loginDate.Value, out dtLoginDate))
                cookieDetails.LoginDate = dtLoginDate.ToUniversalTime();
            return cookieDetails;
        }

        public static string GetBaseDomain(string host, string userAgent)
        {
            if (string.IsNullOrEmpty(host))
                return null;
            //IPv4 
            var ipRe = Regex.Match(host, @"^[0-9]+[.][0-9]+[.][0-9]+[.][0-9]+$");
            if (ipRe.Success)
                return host;
            var nodes = host.Split('.');
            if (nodes.Length == 4)
                return string.Join(".", nodes.Skip(1));
            //example.com, mypc.nbg
            if (nodes.Length == 3)
            {
                // example.co.uk
                ipRe = Regex.Match(nodes[1], @"^(co|net|ac|mod|me|ltd|gov|nhs|com)$");
                if (!ipRe.Success)
                    return string.Join(".", nodes.Skip(1));
                return host;
            }
            // mypc.wood
            if (nodes.Length == 2)
                return host;
            //http://10.1.1.20, app.localhost
            // ie 8,9,10,11 http://10.1.1.20
            // localhost, with msxml and wininet has the same bahavior
            if (nodes.Length == 1)
            {
                //terraexplorer userAgent doesn't have browser version
                if ((userAgent ?? "").ToLower() == "terraexplorer")
                    return null;
                // For a single-label host, the host is returned only when the agent matches none
                // of msie, edg or rv:NN.N, or when it carries an rv version other than 11.0. "MSIE
                // 10.0", "Edg/..." and "rv:11.0" all give null, while "rv:12.0" gives the host.
                ipRe = Regex.Match(userAgent??"", @"(msie|edg|rv:(\d\d\.\d))", RegexOptions.IgnoreCase);
                if (!ipRe.Success || (!string.IsNullOrEmpty(ipRe.Groups[2].Value) && ipRe.Groups[2].Value!="11.0"))
                    return host;
            }
            return null;
        }

    }
}
