/*
 * Splits a connection string into URI parts, first with System.Uri and, when that throws, with a
 * regular expression.
 */
using System;
using System.Text.RegularExpressions;

namespace LanriDor.DBTools.Main.Objects
{
    public class UriDBObject
    {
        public string Scheme { get; set; }
        public string Host { get; set; }
        public string LocalPath { get; set; }
        public int Port { get; set; }
        public string Query { get; set; }
        public string Fragment { get; set; }
        public Uri UriObject { get; set; }
        public UriDBObject(string connStr)
        {
            try
            {
                UriObject = new Uri(connStr);
                Scheme = UriObject.Scheme;
                Host = UriObject.Host;
                LocalPath = UriObject.LocalPath;
                Port = UriObject.Port;
                Query = UriObject.Query;
                Fragment = UriObject.Fragment;
            }
            catch (Exception)
            {
                var matches = Regex.Match(connStr ?? "", @"^([^:]+):\/\/([^?]+?)(:(\d+))?(\?([^#]+))?(\#.+)?$");
                if (matches.Success)
                {
                    Scheme = matches.Groups[1].Value.Trim().ToLower();
                    Host = matches.Groups[2].Value.Trim();
                    LocalPath = matches.Groups[2].Value.Trim();
                    // An absent port becomes 0 on this path.
                    Port = matches.Groups[4].Value.Trim() != "" ? int.Parse(matches.Groups[4].Value.Trim()) : 0;
                    Query = matches.Groups[5].Value.Trim();
                    Fragment = matches.Groups[7].Value.Trim();
                }
            }
        }
    }
}
