/*
 * Maps an IP address to the name of the company whose network contains it, using a built-in table
 * of CIDR prefixes. The table is parsed once when the class is first used; malformed entries are
 * dropped, and the rest are sorted so that longer prefixes come first. Owner scans the table in
 * that order and returns the first match. It compares IPv4 only with IPv4 ranges and IPv6 only
 * with IPv6 ranges, after unwrapping IPv4-mapped IPv6 addresses.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace JalsaNex
{
    // Определяет, какой крупной компании принадлежит адрес, по известным диапазонам сетей.
    internal static class NetOwners
    {
        /// <summary>
        /// Net holds the network address bytes, 4 for IPv4 or 16 for IPv6, and Bits is the prefix
        /// length.
        /// </summary>
        private class NetRange { public byte[] Net; public int Bits; public string Name; }

        /// <summary>
        /// Each entry reads prefix/bits=Name. The list is built once by the static initializer and
        /// only read afterwards.
        /// </summary>
        private static readonly List<NetRange> Ranges = Build(new string[]
        {
            // Apple
            "17.0.0.0/8=Apple",
            // Microsoft
            "13.64.0.0/11=Microsoft","13.104.0.0/14=Microsoft","20.33.0.0/16=Microsoft",
            "20.36.0.0/14=Microsoft","20.40.0.0/13=Microsoft","20.48.0.0/12=Microsoft",
            "20.64.0.0/10=Microsoft","20.128.0.0/16=Microsoft","20.184.0.0/13=Microsoft",
            "20.192.0.0/10=Microsoft","23.96.0.0/13=Microsoft","40.76.0.0/14=Microsoft",
            "40.96.0.0/12=Microsoft","40.112.0.0/13=Microsoft","40.120.0.0/14=Microsoft",
            "51.104.0.0/15=Microsoft","52.96.0.0/12=Microsoft","52.112.0.0/14=Microsoft",
            "52.224.0.0/11=Microsoft","104.208.0.0/13=Microsoft","131.253.12.0/22=Microsoft",
            "204.79.197.0/24=Microsoft",
            // Google
            "8.8.8.0/24=Google","8.8.4.0/24=Google","64.233.160.0/19=Google","66.102.0.0/20=Google",
            "72.14.192.0/18=Google","74.125.0.0/16=Google","108.177.0.0/17=Google","142.250.0.0/15=Google",
            "172.217.0.0/16=Google","173.194.0.0/16=Google","209.85.128.0/17=Google","216.58.192.0/19=Google",
            "34.64.0.0/10=Google Cloud","35.184.0.0/13=Google Cloud",
            // Яндекс
            "5.255.192.0/18=Яндекс","77.88.0.0/18=Яндекс","87.250.224.0/19=Яндекс",
            "93.158.128.0/18=Яндекс","141.8.128.0/18=Яндекс","178.154.128.0/17=Яндекс",
            "213.180.192.0/19=Яндекс",
            // Cloudflare, AWS, Akamai
            "1.0.0.0/24=Cloudflare","1.1.1.0/24=Cloudflare","104.16.0.0/13=Cloudflare",
            "104.24.0.0/14=Cloudflare","162.158.0.0/15=Cloudflare","172.64.0.0/13=Cloudflare",
            "188.114.96.0/20=Cloudflare","3.0.0.0/9=Amazon AWS","13.32.0.0/15=Amazon CloudFront",
            "52.0.0.0/10=Amazon AWS","54.64.0.0/11=Amazon AWS","2.16.0.0/13=Akamai","23.0.0.0/12=Akamai",
            "104.64.0.0/10=Akamai",
            // Мессенджеры и соцсети
            "91.108.0.0/16=Telegram","149.154.160.0/20=Telegram","87.240.128.0/18=VK",
            "31.13.64.0/18=Meta","157.240.0.0/16=Meta",
            // IPv6
            "2001:4860::/32=Google","2a00:1450::/32=Google","2620:1ec::/36=Microsoft","2603:1000::/24=Microsoft",
            "2a02:6b8::/32=Яндекс","2606:4700::/32=Cloudflare","2620:149::/32=Apple","2001:67c:4e8::/48=Telegram",
        });

        private static List<NetRange> Build(string[] defs)
        {
            var list = new List<NetRange>();
            foreach (string def in defs)
            {
                // An entry without '=' or '/', or with an address or number that doesn't parse,
                // throws inside this try and is silently left out.
                try
                {
                    int eq = def.IndexOf('=');
                    string cidr = def.Substring(0, eq);
                    int slash = cidr.IndexOf('/');
                    list.Add(new NetRange
                    {
                        Net = IPAddress.Parse(cidr.Substring(0, slash)).GetAddressBytes(),
                        Bits = int.Parse(cidr.Substring(slash + 1)),
                        Name = def.Substring(eq + 1)
                    });
                }
                catch { }
            }
            // Самые узкие диапазоны первыми: если перекроются, победит более точный адрес.
            list.Sort(delegate(NetRange a, NetRange b) { return b.Bits.CompareTo(a.Bits); });
            return list;
        }

        // null если адрес не из наших списков.
        public static string Owner(IPAddress ip)
        {
            try
            {
                // v6-mapped v4 (::ffff:1.2.3.4) тоже сравниваем как v4.
                if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
                // After unwrapping, the byte length is 4 for IPv4 and 16 for IPv6. A null address
                // throws inside the try and ends with null being returned.
                byte[] a = ip.GetAddressBytes();
                foreach (NetRange r in Ranges)
                {
                    // Ranges of the other address family are skipped because their byte arrays
                    // differ in length.
                    if (r.Net.Length != a.Length) continue;
                    // Because the list is sorted narrowest first, the first hit is the most
                    // specific owner.
                    if (PrefixMatch(a, r.Net, r.Bits)) return r.Name;
                }
            }
            catch { }
            return null;
        }

        private static bool PrefixMatch(byte[] addr, byte[] net, int bits)
        {
            int whole = bits / 8;
            int rest = bits % 8;
            for (int i = 0; i < whole; i++)
            {
                if (addr[i] != net[i]) return false;
            }
            // With a byte-aligned prefix there is nothing left to compare. Returning here also
            // avoids reading past the end of the array for a full-length prefix such as /32 on
            // IPv4.
            if (rest == 0) return true;
            // The shift binds tighter than &, so for rest 3 the mask is 0xE0. 13.90.x.x matches
            // because 90 & 0xE0 is 64, the same as 64 & 0xE0, while 13.96.x.x gives 96 and doesn't
            // match.
            int mask = 0xFF << (8 - rest) & 0xFF;
            return (addr[whole] & mask) == (net[whole] & mask);
        }
    }
}
