using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace UzakMasaustu
{
    /// <summary>
    /// IP adresi yardımcı sınıfı - External/Local IP algılama ve karşılaştırma
    /// </summary>
    public static class IPHelper
    {
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Dış ağ IP adresini al (NAT arkasındaki gerçek IP)
        /// </summary>
        public static async Task<string> GetExternalIpAsync()
        {
            try
            {
                // Farklı IP servisleri dene (fallback)
                var services = new[]
                {
                    "http://icanhazip.com/",
                    "http://ident.me/",
                    "http://ifconfig.me/",
                    "https://api.ipify.org"
                };

                foreach (var service in services)
                {
                    try
                    {
                        // The linked 3-second token cuts each service off before the client-wide
                        // 5-second timeout, so four dead services cost about 12 seconds rather
                        // than 20.
                        using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3)))
                        {
                            var response = await HttpClient.GetAsync(service, cts.Token);
                            if (response.IsSuccessStatusCode)
                            {
                                // Services end the address with a newline, so trimming is needed
                                // before parsing; a body that fails to parse moves on to the next
                                // service instead of returning.
                                var ip = (await response.Content.ReadAsStringAsync())?.Trim();
                                if (IsValidIpAddress(ip))
                                    return ip;
                            }
                        }
                    }
                    catch
                    {
                        // Bu servis çalışmadı, diğerini dene
                        continue;
                    }
                }

                // Null means every service failed or returned text that is not an address.
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Local ağ IP adresini al (192.168.x.x veya 10.0.x.x vb.)
        /// </summary>
        public static string GetLocalIp()
        {
            var localIps = GetAllLocalIps();
            if (localIps == null)
                return null;

            // The first adapter in resolver order wins; nothing here prefers a private range.
            return localIps.FirstOrDefault();
        }

        /// <summary>
        /// Tüm local IP'leri al (Birden fazla network adapter varsa)
        /// </summary>
        public static string[] GetAllLocalIps()
        {
            try
            {
                var hostName = Dns.GetHostName();
                var hostEntry = Dns.GetHostEntry(hostName);

                // Only IPv4, non-loopback addresses are kept, in the order the resolver lists
                // them.
                var localIps = hostEntry.AddressList
                    .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                    .Select(ip => ip.ToString())
                    .ToArray();

                // An empty result becomes null, so callers check for null rather than for a
                // zero-length array.
                return localIps.Length > 0 ? localIps : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// IP adresi geçerli mi kontrol et
        /// </summary>
        private static bool IsValidIpAddress(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return false;

            return IPAddress.TryParse(ip, out _);
        }

        /// <summary>
        /// İki IP aynı dış ağda mı kontrol et (NAT hairpin kontrolü)
        /// </summary>
        public static bool IsSameExternalNetwork(string ip1, string ip2)
        {
            if (string.IsNullOrWhiteSpace(ip1) || string.IsNullOrWhiteSpace(ip2))
                return false;

            return ip1.Trim().Equals(ip2.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// İki IP aynı local ağda mı kontrol et (192.168.x.x)
        /// İlk 2 octet karşılaştırılır
        /// </summary>
        public static bool IsInSameLocalNetwork(string ip1, string ip2)
        {
            if (string.IsNullOrWhiteSpace(ip1) || string.IsNullOrWhiteSpace(ip2))
                return false;

            try
            {
                var parts1 = ip1.Trim().Split('.');
                var parts2 = ip2.Trim().Split('.');

                // Only dotted four-part strings are compared; an IPv6 address or a host name
                // always yields false.
                if (parts1.Length != 4 || parts2.Length != 4)
                    return false;

                // İlk 2 octet aynıysa aynı ağda
                return parts1[0] == parts2[0] &&
                       parts1[1] == parts2[1];
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Bulması gereken local IP'yi belirle (ICE Candidate Selection)
        /// </summary>
        /// <param name="ourLocalIps">Bizim local IP'lerimiz</param>
        /// <param name="remoteLocalIp">Uzak tarafın local IP'si</param>
        /// <returns>Kullanılacak local IP</returns>
        public static string SelectBestLocalIp(string[] ourLocalIps, string remoteLocalIp)
        {
            if (ourLocalIps == null || ourLocalIps.Length == 0)
                return null;

            if (string.IsNullOrWhiteSpace(remoteLocalIp))
                return ourLocalIps[0]; // Default: İlk IP

            // Uzak tarafın IP'siyle aynı ağdaki bir IP seç
            var sameNetwork = ourLocalIps.Where(ip => IsInSameLocalNetwork(ip, remoteLocalIp)).ToArray();
            
            if (sameNetwork.Length > 0)
                return sameNetwork[0]; // Aynı ağdaysa o IP'yi kullan
            
            // With no match the first address is returned anyway, so the result is never null once
            // the array has an entry.
            return ourLocalIps[0]; // Değilse default IP'yi kullan
        }
    }
}
