// SurfGuardDns - the UDP DNS proxy.
// Each query is answered one of three ways:
//   blocked name      -> local answer 0.0.0.0 (A) / :: (AAAA), no records
//                        for other types; OnBlock is raised and the block is
//                        appended to the data folder's dns-block.jsonl (read by
//                        the protection service's MaliciousConnKiller).
//   safe-search host  -> local answer with the SafeSearch forced IP (A), no
//                        records for other types, when SafeSearchEnabled.
//   anything else     -> relayed to the upstream resolver on port 53 and its
//                        reply passed back; SERVFAIL when it does not answer.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BrateLin.WebProtect
{
    public sealed class DnsProxy
    {
        private const int UpstreamPort = 53;
        private const int UpstreamTimeoutMs = 3000;
        private const uint BlockTtl = 60;
        private const uint SafeSearchTtl = 300;
        private const ushort TypeA = 1, TypeAAAA = 28;
        private static readonly string BlockQueue = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent", "dns-block.jsonl");
        private static readonly object BlockQueueLock = new object();

        private volatile DomainMatcher _matcher;
        private volatile IPAddress _upstream;
        private UdpClient _udp;
        private Thread _loop;
        private volatile bool _running;
        private long _queries, _blocked, _forwarded;

        public bool SafeSearchEnabled { get; set; }

        public long Queries { get { return Interlocked.Read(ref _queries); } }
        public long Blocked { get { return Interlocked.Read(ref _blocked); } }
        public long Forwarded { get { return Interlocked.Read(ref _forwarded); } }

        /// <summary>(host, client address, category) for every blocked query.</summary>
        public event Action<string, string, string> OnBlock;
        public event Action<string> OnError;

        public DnsProxy(DomainMatcher matcher, IPAddress upstream)
        {
            _matcher = matcher;
            _upstream = upstream;
        }

        /// <summary>Swaps in a rebuilt matcher and upstream while running (the service's reload.flag).</summary>
        public void Reload(DomainMatcher matcher, IPAddress upstream)
        {
            _matcher = matcher;
            _upstream = upstream;
        }

        /// <summary>Binds bind:port and starts answering. A failed bind throws SocketException.</summary>
        public void Start(IPAddress bind, int port)
        {
            _udp = new UdpClient(new IPEndPoint(bind, port));
            _running = true;
            _loop = new Thread(ReceiveLoop) { IsBackground = true, Name = "SurfGuardDns" };
            _loop.Start();
        }

        public void Stop()
        {
            _running = false;
            try { if (_udp != null) _udp.Close(); } catch { }
            try { if (_loop != null && _loop != Thread.CurrentThread) _loop.Join(2000); } catch { }
        }

        private void ReceiveLoop()
        {
            while (_running)
            {
                IPEndPoint client = new IPEndPoint(IPAddress.Any, 0);
                byte[] query;
                try { query = _udp.Receive(ref client); }
                catch (ObjectDisposedException) { break; }
                catch (SocketException e)
                {
                    // A client that went away (ICMP port unreachable) shows up here on Windows.
                    if (!_running) break;
                    Error("receive: " + e.Message);
                    continue;
                }
                IPEndPoint who = client;
                ThreadPool.QueueUserWorkItem(_ => Handle(query, who));
            }
        }

        private void Handle(byte[] query, IPEndPoint client)
        {
            try
            {
                Interlocked.Increment(ref _queries);
                string host; ushort qtype; int qEnd;
                if (!ParseQuestion(query, out host, out qtype, out qEnd))
                {
                    Error("malformed query from " + client.Address);
                    return;
                }

                string cat;
                if (_matcher.IsBlocked(host, out cat))
                {
                    Interlocked.Increment(ref _blocked);
                    byte[] rdata = qtype == TypeA ? IPAddress.Any.GetAddressBytes()
                                 : qtype == TypeAAAA ? IPAddress.IPv6Any.GetAddressBytes() : null;
                    Reply(Answer(query, qEnd, 0, qtype, rdata, BlockTtl), client);
                    QueueBlock(host, cat);
                    var h = OnBlock;
                    if (h != null) h(host, client.Address.ToString(), cat);
                    return;
                }

                IPAddress forced;
                if (SafeSearchEnabled && SafeSearch.TryGetIp(host, out forced))
                {
                    Reply(Answer(query, qEnd, 0, qtype, qtype == TypeA ? forced.GetAddressBytes() : null, SafeSearchTtl), client);
                    return;
                }

                byte[] resp;
                try { resp = Forward(query); }
                catch (Exception e)
                {
                    Error("upstream " + _upstream + " failed for " + host + ": " + e.Message);
                    Reply(Answer(query, qEnd, 2, qtype, null, 0), client);   // SERVFAIL
                    return;
                }
                Interlocked.Increment(ref _forwarded);
                Reply(resp, client);
            }
            catch (Exception e)
            {
                Error("query from " + client.Address + ": " + e.Message);
            }
        }

        /// <summary>Sends the query to the upstream as is and waits for the reply with the same id.</summary>
        private byte[] Forward(byte[] query)
        {
            IPAddress upstream = _upstream;
            using (var up = new UdpClient(upstream.AddressFamily))
            {
                up.Client.ReceiveTimeout = UpstreamTimeoutMs;
                up.Connect(upstream, UpstreamPort);
                up.Send(query, query.Length);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(UpstreamTimeoutMs);
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] resp = up.Receive(ref from);
                    if (resp.Length >= 12 && resp[0] == query[0] && resp[1] == query[1]) return resp;
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("no matching reply");
                }
            }
        }

        /// <summary>One line {"domain","query","cat"} in the fields MaliciousConnKiller reads.</summary>
        private void QueueBlock(string host, string cat)
        {
            try
            {
                string line = new JavaScriptSerializer().Serialize(new { domain = host, query = host, cat = cat });
                lock (BlockQueueLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(BlockQueue));
                    File.AppendAllText(BlockQueue, line + "\n");
                }
            }
            catch (Exception e) { Error("dns-block.jsonl: " + e.Message); }
        }

        private void Reply(byte[] resp, IPEndPoint client)
        {
            try { _udp.Send(resp, resp.Length, client); }
            catch (Exception e) { if (_running) Error("reply to " + client + ": " + e.Message); }
        }

        private void Error(string msg)
        {
            var h = OnError;
            if (h != null) { try { h(msg); } catch { } }
        }

        /// <summary>
        /// Reads the first question: dotted name, QTYPE, and the offset just past QCLASS.
        /// Queries carry no compression pointers, so one is rejected.
        /// </summary>
        private static bool ParseQuestion(byte[] q, out string host, out ushort qtype, out int end)
        {
            host = null; qtype = 0; end = 0;
            if (q.Length < 12 || (q[2] & 0x80) != 0) return false;          // too short, or a response
            if (((q[4] << 8) | q[5]) < 1) return false;                      // no question
            var sb = new StringBuilder();
            int p = 12;
            while (true)
            {
                if (p >= q.Length) return false;
                int len = q[p++];
                if (len == 0) break;
                if ((len & 0xC0) != 0 || p + len > q.Length) return false;
                if (sb.Length > 0) sb.Append('.');
                sb.Append(Encoding.ASCII.GetString(q, p, len));
                p += len;
            }
            if (p + 4 > q.Length) return false;
            qtype = (ushort)((q[p] << 8) | q[p + 1]);
            host = sb.ToString();
            end = p + 4;
            return true;
        }

        /// <summary>
        /// A reply to query built here: header + the first question, and one answer record of
        /// qtype when rdata is given.
        /// </summary>
        private static byte[] Answer(byte[] q, int qEnd, int rcode, ushort qtype, byte[] rdata, uint ttl)
        {
            int alen = rdata == null ? 0 : 12 + rdata.Length;
            byte[] r = new byte[qEnd + alen];
            Buffer.BlockCopy(q, 0, r, 0, qEnd);
            r[2] = (byte)(0x80 | (q[2] & 0x79));     // QR, keep opcode and RD
            r[3] = (byte)(0x80 | (rcode & 0x0F));    // RA + rcode
            r[4] = 0; r[5] = 1;                       // QDCOUNT
            r[6] = 0; r[7] = (byte)(rdata == null ? 0 : 1);
            r[8] = r[9] = r[10] = r[11] = 0;
            if (rdata != null)
            {
                int p = qEnd;
                r[p++] = 0xC0; r[p++] = 0x0C;             // name -> the question
                r[p++] = (byte)(qtype >> 8); r[p++] = (byte)qtype;
                r[p++] = 0; r[p++] = 1;                   // class IN
                r[p++] = (byte)(ttl >> 24); r[p++] = (byte)(ttl >> 16); r[p++] = (byte)(ttl >> 8); r[p++] = (byte)ttl;
                r[p++] = (byte)(rdata.Length >> 8); r[p++] = (byte)rdata.Length;
                Buffer.BlockCopy(rdata, 0, r, p, rdata.Length);
            }
            return r;
        }
    }
}
