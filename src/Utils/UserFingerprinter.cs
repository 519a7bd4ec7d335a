/*
 * Supplies the two machine identifiers that the API sends with every analytics request: a MAC
 * address and an IPv4 address.
 */
using System;
using System.Net.NetworkInformation;
using System.Net;

namespace TordaLin.Win32.Utils
{
    static class UserFingerprinter
    {
        public static String GetUserFingerprint()
        {
            return getMacAddress();
        }

        private static string getMacAddress()
        {
            String macAdd = "";
            long bestSpeed = -1;

            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                String mac = adapter.GetPhysicalAddress().ToString();
                long adSpeed = adapter.Speed;
                // Keeps the MAC of the fastest adapter whose address has at least 12 characters.
                // If no adapter qualifies, an empty string is returned.
                if (adSpeed > bestSpeed && !(String.IsNullOrEmpty(mac)) && mac.Length >= 12)
                {
                    bestSpeed = adSpeed;
                    macAdd = mac;
                }
            }

            return macAdd;
        }
        public static String GetUserIp ()
        {
            String ip = "(Unknown)";

            IPHostEntry host;

            host = Dns.GetHostEntry(Dns.GetHostName());
            // Each IPv4 address overwrites the one before, so the last in the host's list wins. If
            // there is none, "(Unknown)" remains.
            foreach (IPAddress addr in host.AddressList)
            {
                if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    ip = addr.ToString();
                }

            }

            return ip;
        }
    }
}
