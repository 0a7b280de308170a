/*
 * Asks an NTP server for the current time over UDP and returns it as local time. It sends one
 * 48-byte client request to the first address DNS gives for the host, on port 123. It waits up to
 * three seconds for the reply, then reads the transmit timestamp: 32-bit big-endian seconds and
 * fraction since 1900, at byte offsets 40 and 44.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace NorbeRex.Helpers;

public static class NtpTime
{
    public static DateTime GetNetworkTime(string ntpServer = "time.google.com")
    {
        var ntpData = new byte[48];

        ntpData[0] = 0x1B; // LI = 0, VN = 3, Mode = 3 (client)
        IPEndPoint endPoint = new IPEndPoint(Dns.GetHostEntry(ntpServer).AddressList[0], 123);

        using (UdpClient udpClient = new UdpClient(endPoint.AddressFamily))
        {
            udpClient.Connect(endPoint);
            udpClient.Send(ntpData, ntpData.Length);

            var receiveTask = udpClient.ReceiveAsync();

            // On timeout an exception is thrown, and the using block disposes the client; no retry
            // is made.
            if (!receiveTask.Wait(3000))
            {
                throw new Exception("NTP request timeout");
            }
            ntpData = receiveTask.Result.Buffer;
        }
        ulong intPart = BitConverter.ToUInt32(ntpData, 40);
        ulong fractPart = BitConverter.ToUInt32(ntpData, 44);

        // The reply is big-endian, and BitConverter reads in machine order here, so each half is
        // byte-swapped before use.
        ulong swappedIntPart = SwapEndianness(intPart);
        ulong swappedFractPart = SwapEndianness(fractPart);

        // The fraction counts 1/2^32 of a second. For example, a fraction of 0x80000000 gives
        // 0x80000000 * 1000 / 0x100000000 = 500 ms, added to the whole seconds times 1000.
        ulong milliseconds = swappedIntPart * 1000 + (swappedFractPart * 1000) / 0x100000000L;

        // The base DateTime has Unspecified kind, which ToLocalTime treats as UTC, so the result
        // is shifted into the machine's zone.
        var networkTime = (new DateTime(1900, 1, 1)).AddMilliseconds((long)milliseconds);
        return networkTime.ToLocalTime();
    }

    /// <summary>
    /// Reverses the byte order of the low 32 bits, for example 0x11223344 becomes 0x44332211.
    /// </summary>
    private static uint SwapEndianness(ulong x)
    {
        return (uint)(((x & 0x000000ff) << 24) +
                       ((x & 0x0000ff00) << 8) +
                       ((x & 0x00ff0000) >> 8) +
                       ((x & 0xff000000) >> 24));
    }
}
