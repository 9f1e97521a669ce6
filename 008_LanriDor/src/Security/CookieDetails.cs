/*
 * Carries what SecurityHelper.ParseCookie reads from an authentication ticket or from the
 * signed-in user's claims: name, validity, expiry, persistence, JSON user data, an anonymous flag
 * and the login date.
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

namespace LanriDor.Security
{
    public class CookieDetails
    {
        public string Cookie { get; set; }
        public bool IsValid { get; set; }
        public bool IsExpired { get; set; }
        public string Name { get; set; }
        public bool IsPersistent { get; set; }
        /// <summary>
        /// Set only within this assembly; ParseCookie fills it by parsing the user-data claim as
        /// JSON.
        /// </summary>
        public JObject UserData { get; internal set; }
        public bool IsAnonymous { get; internal set; }
        public DateTime LoginDate { get; set; }
    }
}
