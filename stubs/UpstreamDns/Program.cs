// STAND-IN: the upstream DNS resolver that BrateLin.WebProtect forwards unblocked
// queries to (a public or DHCP-issued resolver in the field). Not part of the
// product. It answers every A query with one fixed address (default 127.0.0.1),
// every other query type with NOERROR and no records.
//   usage: mono UpstreamDns.exe [bindIp=127.0.0.2] [port=53] [answerIp=127.0.0.1]
// The web proxy forwards to port 53 of the "upstream" in its config.json and
// itself holds 127.0.0.1:53, hence the default 127.0.0.2.
using System;
using System.Net;
using System.Net.Sockets;

namespace BrateLin.Stubs
{
    static class UpstreamDns
    {
        static int Main(string[] args)
        {
            IPAddress bind = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.2");
            int port = args.Length > 1 ? int.Parse(args[1]) : 53;
            byte[] answer = IPAddress.Parse(args.Length > 2 ? args[2] : "127.0.0.1").GetAddressBytes();

            using (var udp = new UdpClient(new IPEndPoint(bind, port)))
            {
                Console.WriteLine("upstream stand-in on " + bind + ":" + port + ", A -> " + new IPAddress(answer));
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] q;
                    try { q = udp.Receive(ref from); } catch (SocketException) { continue; }
                    byte[] r = Reply(q, answer);
                    if (r != null) udp.Send(r, r.Length, from);
                }
            }
        }

        static byte[] Reply(byte[] q, byte[] answer)
        {
            if (q.Length < 12) return null;
            int p = 12;
            while (p < q.Length && q[p] != 0) p += q[p] + 1;   // skip QNAME
            if (p + 5 > q.Length) return null;
            int qtype = (q[p + 1] << 8) | q[p + 2];
            int qEnd = p + 5;
            bool a = qtype == 1;
            byte[] r = new byte[qEnd + (a ? 16 : 0)];
            Buffer.BlockCopy(q, 0, r, 0, qEnd);
            r[2] = (byte)(0x80 | (q[2] & 0x79)); r[3] = 0x80;
            r[4] = 0; r[5] = 1; r[6] = 0; r[7] = (byte)(a ? 1 : 0);
            r[8] = r[9] = r[10] = r[11] = 0;
            if (a)
            {
                byte[] rr = { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4 };
                Buffer.BlockCopy(rr, 0, r, qEnd, 12);
                Buffer.BlockCopy(answer, 0, r, qEnd + 12, 4);
            }
            return r;
        }
    }
}
