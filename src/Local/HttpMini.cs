/*
 * HttpMini — the bounded, hand-rolled HTTP/1.1 core.
 *
 * Parsing is synchronous and strict:
 *   • request line: {METHOD} {target} HTTP/1.1 — /1.0 accepted, everything
 *     else rejected; the line is capped at 8 KiB
 *   • headers: ≤ 100 lines, never obs-fold, ≤ 64 KiB total; up to 4 stray
 *     blank lines are eaten before the request line
 *   • framing: exactly one of Content-Length | Transfer-Encoding: chunked;
 *     CL+TE, conflicting CL and unknown TE are rejected
 *   • Expect: 100-continue honoured at most once; nothing is read before it
 *   • 16 KiB reader buffer by default; fixed responses are always
 *     Connection: close and the socket is lingered into EOF before it closes
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace FenviZa.Client.Local
{
    /// <summary>A request that cannot be served; carries the status the
    /// connection loop MUST answer before it drops the socket.</summary>
    public sealed class HttpMiniException : Exception
    {
        /// <summary>HTTP status to answer with.</summary>
        public readonly int Status;
        /// <summary>WTM-style error code for the body.</summary>
        public readonly string Code;

        /// <summary>Construct.</summary>
        public HttpMiniException(int status, string code)
            : base(code)
        {
            Status = status;
            Code = code;
        }
    }

    /// <summary>One parsed request head (body framing not yet consumed).</summary>
    public sealed class HttpMiniRequest
    {
        /// <summary>Verb.</summary>
        public string Method;
        /// <summary>Full request target.</summary>
        public string Target;
        /// <summary>HTTP version ("HTTP/1.1" or "HTTP/1.0").</summary>
        public string Version;
        /// <summary>Path component of the target (no query).</summary>
        public string Path;
        /// <summary>Query string without the leading '?', or null.</summary>
        public string Query;
        /// <summary>Ordered request headers.</summary>
        public readonly List<KeyValuePair<string, string>> Headers =
            new List<KeyValuePair<string, string>>();
        /// <summary>Bytes consumed by the headers.</summary>
        public int HeaderBytes;
        /// <summary>True when Transfer-Encoding: chunked delimits the body.</summary>
        public bool Chunked;
        /// <summary>Content-Length when not chunked (0 when absent, -1 when chunked).</summary>
        public long ContentLength;
        /// <summary>True when "Expect: 100-continue" was sent.</summary>
        public bool ExpectContinue;
        /// <summary>The fully materialised body.</summary>
        public HttpBody Body;

        /// <summary>First header value with this name (case-insensitive), or null.</summary>
        public string Header(string name)
        {
            // This returns the first match in arrival order; duplicates are not merged. Use All or
            // Count when multiplicity matters.
            foreach (KeyValuePair<string, string> kv in Headers)
                if (String.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            return null;
        }

        /// <summary>Every header value with this name (case-insensitive).</summary>
        public List<string> All(string name)
        {
            List<string> list = new List<string>();
            foreach (KeyValuePair<string, string> kv in Headers)
                if (String.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                    list.Add(kv.Value);
            return list;
        }

        /// <summary>How many headers carry this name.</summary>
        public int Count(string name)
        {
            int n = 0;
            foreach (KeyValuePair<string, string> kv in Headers)
                if (String.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }
    }

    /// <summary>
    /// A buffered request body as segments of at most 1 MiB with an O(1)
    /// running length.
    /// </summary>
    public sealed class HttpBody
    {
        /// <summary>Largest segment size, also the largest single write.</summary>
        public const int SegmentBytes = 1 << 20;
        /// <summary>
        /// _segs and _used stay index-aligned: _used[i] is the number of filled bytes in _segs[i].
        /// _length is always the sum of _used.
        /// </summary>
        private readonly List<byte[]> _segs = new List<byte[]>();
        private readonly List<int> _used = new List<int>();
        private long _length;

        /// <summary>Exact byte length (O(1), no copy).</summary>
        public long Length
        {
            get { return _length; }
        }

        /// <summary>Empty body helper.</summary>
        public static HttpBody Empty()
        {
            return new HttpBody();
        }

        /// <summary>Wrap an existing byte array as one segment (no copy).</summary>
        public static HttpBody Wrap(byte[] data)
        {
            HttpBody b = new HttpBody();
            if (data != null && data.Length > 0)
            {
                b._segs.Add(data);
                b._used.Add(data.Length);
                b._length = data.Length;
            }
            return b;
        }

        /// <summary>Append n bytes read through the reader, never copying
        /// what already landed.</summary>
        internal void Append(HttpMiniReader r, long n)
        {
            while (n > 0)
            {
                int last = _segs.Count - 1;
                // A new segment is added only when there is none or the last one is full, so every
                // earlier segment is completely filled.
                if (last < 0 || _used[last] >= _segs[last].Length)
                {
                    // Grow by doubling up to 1 MiB so small bodies stay small.
                    int sz = (int)Math.Min(SegmentBytes, Math.Max(n, Math.Max(64 << 10, _length)));
                    _segs.Add(new byte[sz]);
                    _used.Add(0);
                    last = _segs.Count - 1;
                }
                byte[] seg = _segs[last];
                // A single read never exceeds the free space in the current segment, so take is at
                // most 1 MiB.
                int take = (int)Math.Min(n, (long)(seg.Length - _used[last]));
                // ReadExact throws IOException at EOF. Counters advance only after it returns, so
                // Length never counts a partially read step.
                r.ReadExact(seg, _used[last], take);
                _used[last] += take;
                _length += take;
                n -= take;
            }
        }

        /// <summary>Write the body without materialising it.</summary>
        public void WriteTo(Stream s)
        {
            for (int i = 0; i < _segs.Count; i++)
            {
                int off = 0;
                int remain = _used[i];
                while (remain > 0)
                {
                    // A wrapped array can exceed SegmentBytes, so writes are split. A 2.5 MiB
                    // array goes out as 1 + 1 + 0.5 MiB.
                    int chunk = Math.Min(remain, SegmentBytes);
                    s.Write(_segs[i], off, chunk);
                    off += chunk;
                    remain -= chunk;
                }
            }
        }

        /// <summary>One contiguous copy of the whole body.</summary>
        public byte[] ToArray()
        {
            byte[] outb = new byte[_length];
            long o = 0;
            for (int i = 0; i < _segs.Count; i++)
            {
                Buffer.BlockCopy(_segs[i], 0, outb, (int)o, _used[i]);
                o += _used[i];
            }
            return outb;
        }
    }

    /// <summary>A buffered byte reader the head + body parsers share so a
    /// pipelined request never loses bytes already pulled off the socket.</summary>
    public sealed class HttpMiniReader
    {
        private readonly Stream _s;
        private readonly byte[] _buf;
        private int _pos;
        private int _len;

        /// <summary>Wrap a stream with the default 16 KiB reader buffer.</summary>
        public HttpMiniReader(Stream s)
            : this(s, 16384)
        {
        }

        /// <summary>Wrap a stream with an explicit reader buffer.</summary>
        public HttpMiniReader(Stream s, int bufferBytes)
        {
            if (s == null) throw new ArgumentNullException("s");
            _s = s;
            // The buffer is never smaller than 256 bytes, even for a zero or negative argument.
            _buf = new byte[Math.Max(256, bufferBytes)];
        }

        /// <summary>Refill the buffer when empty; false at EOF.</summary>
        private bool Fill()
        {
            // The buffer is refilled only once every buffered byte is consumed, so bytes already
            // pulled off the stream are never overwritten.
            if (_pos < _len) return true;
            _pos = 0;
            _len = _s.Read(_buf, 0, _buf.Length);
            // A negative count from the stream is treated as EOF.
            if (_len < 0) _len = 0;
            return _len > 0;
        }

        /// <summary>
        /// Read one line ending in CRLF or a bare LF (the line ending is
        /// consumed, not returned).  Returns null at EOF before any byte.  A
        /// CR not followed by LF is a framing attack: 400 bad_request.  `max`
        /// caps the line; exceeding it throws instead of buffering unboundedly.
        /// <paramref name="raw"/> receives the bytes consumed including CRLF.
        /// </summary>
        public string ReadLine(int max, out int raw)
        {
            raw = 0;
            StringBuilder sb = new StringBuilder();
            bool sawCr = false;
            while (true)
            {
                if (!Fill())
                {
                    // EOF before any byte of this line is a clean close (null). EOF after part of
                    // a line is an IOException.
                    if (raw == 0) return null;
                    throw new IOException("connection closed inside a line");
                }
                byte b = _buf[_pos++];
                raw++;
                // After a CR the very next byte must be LF. The CR is never appended and does not
                // count toward max.
                if (sawCr)
                {
                    if (b != (byte)'\n')
                        throw new HttpMiniException(400, "bad_request");
                    return sb.ToString();
                }
                if (b == (byte)'\n') return sb.ToString();
                if (b == (byte)'\r')
                {
                    sawCr = true;
                    continue;
                }
                // max counts kept characters only, not the line ending. With max 0, any content
                // byte throws, so only a bare CRLF or LF passes.
                if (sb.Length >= max)
                    throw new HttpMiniException(400, "bad_request");
                // Each byte maps to one char of the same value, so later range checks see the raw
                // byte values.
                sb.Append((char)b);
            }
        }

        /// <summary>Raw read for the body that bypasses line framing.</summary>
        public int Read(byte[] dst, int off, int count)
        {
            if (count <= 0) return 0;
            // Buffered bytes are served first, and never more than are buffered. The stream is
            // read directly only once the buffer is empty, so this may return fewer than count
            // bytes.
            if (_pos < _len)
            {
                int take = Math.Min(count, _len - _pos);
                Buffer.BlockCopy(_buf, _pos, dst, off, take);
                _pos += take;
                return take;
            }
            return _s.Read(dst, off, count);
        }

        /// <summary>Read exactly count bytes or throw IOException at EOF.</summary>
        public void ReadExact(byte[] dst, int off, int count)
        {
            while (count > 0)
            {
                int n = Read(dst, off, count);
                // A zero or negative read means EOF. Bytes already copied into dst stay there.
                if (n <= 0)
                    throw new IOException("connection closed inside the body");
                off += n;
                count -= n;
            }
        }
    }

    /// <summary>
    /// The bounded HTTP core.  Pure parsing/serialisation; transport policy
    /// (auth, routing, timeouts) stays in the callers.
    /// </summary>
    public static class HttpMini
    {
        /// <summary>Maximum request-line length.</summary>
        public const int MaxRequestLine = 8192;
        /// <summary>Maximum total header bytes.</summary>
        public const int MaxHeaderBytes = 65536;
        /// <summary>Maximum header lines per request.</summary>
        public const int MaxHeaders = 100;
        private const int MaxChunkLine = 1024;
        /// <summary>
        /// Response heads are encoded one byte per char; chars 0 to 255 map directly.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private static readonly byte[] Continue100 =
            Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
        private static readonly byte[] CrLf = new byte[] { 13, 10 };
        private static readonly byte[] LastChunk = Encoding.ASCII.GetBytes("0\r\n\r\n");

        /// <summary>Bad-request exception shorthand for the connection loop.</summary>
        private static HttpMiniException Bad()
        {
            return new HttpMiniException(400, "bad_request");
        }

        /// <summary>RFC 7230 token characters (method / header name).</summary>
        private static bool IsTokenChar(char c)
        {
            if (c >= 'a' && c <= 'z') return true;
            if (c >= 'A' && c <= 'Z') return true;
            if (c >= '0' && c <= '9') return true;
            return "!#$%&'*+-.^_`|~".IndexOf(c) >= 0;
        }

        private static bool IsToken(string s)
        {
            if (String.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (!IsTokenChar(c)) return false;
            return true;
        }

        /// <summary>
        /// Methods must be 1 to 16 ASCII letters. This is stricter than a token: digits and symbols
        /// are rejected.
        /// </summary>
        private static bool IsLetters(string s, int max)
        {
            if (String.IsNullOrEmpty(s) || s.Length > max) return false;
            foreach (char c in s) if (!(c >= 'A' && c <= 'Z')
                && !(c >= 'a' && c <= 'z')) return false;
            return true;
        }

        /// <summary>Chars 0x21–0x7E (request targets / header values).</summary>
        public static bool IsVisibleAscii(string s)
        {
            if (String.IsNullOrEmpty(s)) return false;
            foreach (char c in s) if (c < 0x21 || c > 0x7E) return false;
            return true;
        }

        /// <summary>Printable ASCII 0x20–0x7E (free-text values).</summary>
        public static bool IsPrintableAscii(string s)
        {
            if (s == null) return false;
            foreach (char c in s) if (c < 0x20 || c > 0x7E) return false;
            return true;
        }

        /// <summary>True when the string holds any ASCII control byte other than tab.</summary>
        private static bool HasControl(string s)
        {
            // Tab is allowed, while DEL and the other C0 controls are not. Chars at 0x80 and above
            // pass this check.
            foreach (char c in s) if ((c < 0x20 && c != 9) || c == 0x7F) return true;
            return false;
        }

        /// <summary>
        /// Read one request head (request line + headers) and classify its
        /// framing.  Returns null on a clean EOF before any request byte (an
        /// idle keep-alive close).  Throws HttpMiniException for malformed
        /// heads; the body is NOT consumed — call ReadBody explicitly.
        /// </summary>
        public static HttpMiniRequest ReadHead(HttpMiniReader r)
        {
            if (r == null) throw new ArgumentNullException("r");
            int raw;
            string line = r.ReadLine(MaxRequestLine, out raw);
            // Up to 4 blank lines before the request line are tolerated; the fifth answers 400.
            // Blank lines do not count toward header bytes.
            int blankEaten = 0;
            while (line != null && line.Length == 0)
            {
                if (++blankEaten > 4) throw Bad();
                line = r.ReadLine(MaxRequestLine, out raw);
            }
            // Null here also covers EOF after nothing but blank lines.
            if (line == null) return null;                 // clean idle close
            if (HasControl(line)) throw Bad();
            // Splitting on single spaces means a doubled space yields an empty part or a wrong
            // count, and so a 400. A tab passes HasControl but fails each part's own check.
            string[] parts = line.Split(new char[] { ' ' });
            if (parts.Length != 3) throw Bad();
            if (!IsLetters(parts[0], 16)) throw Bad();
            if (!IsVisibleAscii(parts[1])) throw Bad();
            if (parts[2] != "HTTP/1.1" && parts[2] != "HTTP/1.0") throw Bad();
            HttpMiniRequest req = new HttpMiniRequest();
            req.Method = parts[0];
            req.Target = parts[1];
            req.Version = parts[2];
            // The split is at the first '?'; any later '?' stays in Query. "/a?" gives an empty
            // Query, not null.
            int q = req.Target.IndexOf('?');
            req.Path = q < 0 ? req.Target : req.Target.Substring(0, q);
            req.Query = q < 0 ? null : req.Target.Substring(q + 1);
            int headerBytes = 0;
            int nHeaders = 0;
            while (true)
            {
                string h = r.ReadLine(MaxHeaderBytes, out raw);
                if (h == null) throw new IOException("connection closed inside the headers");
                headerBytes += raw;
                // The running total includes line endings and the final blank line. For example,
                // 100 headers of 655 chars plus CRLF total 65,700 bytes, which is over 65,536, so
                // the request gets a 400.
                if (headerBytes > MaxHeaderBytes) throw Bad();
                if (h.Length == 0) break;                    // CRLF end
                // Only non-blank lines count, and the 101st fails before any other check on it.
                if (++nHeaders > MaxHeaders) throw Bad();
                if (h[0] == ' ' || h[0] == '\t') throw Bad();  // obs-fold
                int colon = h.IndexOf(':');
                // colon -1 means there is no ':'. colon 0 means the name is empty.
                if (colon <= 0) throw Bad();                 // no ':' / empty name
                string hname = h.Substring(0, colon);
                // Whitespace before the colon makes the name a non-token and fails here.
                if (!IsToken(hname)) throw Bad();            // space-before-colon
                // Only surrounding spaces and tabs are trimmed; an empty value is accepted.
                string hval = h.Substring(colon + 1).Trim(new char[] { ' ', '\t' });
                if (HasControl(hval)) throw Bad();
                req.Headers.Add(new KeyValuePair<string, string>(hname, hval));
            }
            req.HeaderBytes = headerBytes;
            // Framing classification.
            List<string> te = req.All("Transfer-Encoding");
            List<string> cl = req.All("Content-Length");
            if (te.Count > 0)
            {
                // Chunked only, exact single 'chunked' value, never with CL.
                if (te.Count != 1 || !String.Equals(te[0], "chunked",
                    StringComparison.OrdinalIgnoreCase) || cl.Count > 0)
                    throw Bad();
                req.Chunked = true;
                req.ContentLength = -1;
            }
            else if (cl.Count > 0)
            {
                // Exactly one CL value (no conflicting duplicates) of 1..15
                // digits — never negative, hex, decimal or huge.
                long v = -1;
                foreach (string cls in cl)
                {
                    // Comma-separated and repeated values must all agree. "5, 5", or two headers
                    // each "5", pass. "5, 6" and "5," give a 400.
                    foreach (string one in cls.Split(new char[] { ',' }))
                    {
                        string t = one.Trim(new char[] { ' ', '\t' });
                        // Digits only, with no sign. At most 15 digits means at most
                        // 999,999,999,999,999, so Parse cannot overflow Int64.
                        if (t.Length == 0 || t.Length > 15) throw Bad();
                        foreach (char c in t) if (c < '0' || c > '9') throw Bad();
                        long parsed = Int64.Parse(t, NumberStyles.None,
                            CultureInfo.InvariantCulture);
                        if (v >= 0 && parsed != v) throw Bad();
                        v = parsed;
                    }
                }
                req.ContentLength = v;
            }
            else
            {
                // Without any framing header the body is empty and nothing is read.
                req.ContentLength = 0;
            }
            // Expect: single, exactly '100-continue', at most once.
            List<string> ex = req.All("Expect");
            // Two Expect headers give a 400, even if both say 100-continue. So does any other
            // expectation.
            if (ex.Count > 1) throw Bad();
            if (ex.Count == 1)
            {
                if (!String.Equals(ex[0], "100-continue",
                    StringComparison.OrdinalIgnoreCase)) throw Bad();
                req.ExpectContinue = true;
            }
            return req;
        }

        /// <summary>
        /// Read the request body into req.Body.  Enforces maxBytes (413).
        /// When req.ExpectContinue is set, sends exactly one
        /// "HTTP/1.1 100 Continue" to continueTo BEFORE reading the body
        /// (callers pass the client stream; null skips it).
        /// </summary>
        public static void ReadBody(HttpMiniReader r, HttpMiniRequest req,
            long maxBytes, Stream continueTo)
        {
            if (r == null) throw new ArgumentNullException("r");
            if (req == null) throw new ArgumentNullException("req");
            if (!req.Chunked)
            {
                // A zero length produces an empty body and never sends 100 Continue.
                if (req.ContentLength <= 0)
                {
                    req.Body = HttpBody.Empty();
                    return;
                }
                // The size is checked before 100 Continue, so an oversized upload is refused with
                // 413 before the client is invited to send it.
                if (req.ContentLength > maxBytes)
                    throw new HttpMiniException(413, "too_large");
                if (req.ExpectContinue && continueTo != null)
                {
                    continueTo.Write(Continue100, 0, Continue100.Length);
                    continueTo.Flush();
                }
                // The whole body lands in one array that is wrapped without a copy. ContentLength
                // is at most maxBytes here.
                byte[] b = new byte[req.ContentLength];
                r.ReadExact(b, 0, (int)req.ContentLength);
                req.Body = HttpBody.Wrap(b);
                return;
            }
            // Chunked body; trailers are read and discarded.
            if (req.ExpectContinue && continueTo != null)
            {
                continueTo.Write(Continue100, 0, Continue100.Length);
                continueTo.Flush();
            }
            HttpBody body = HttpBody.Empty();
            while (true)
            {
                int raw;
                string sizeLine = r.ReadLine(MaxChunkLine, out raw);
                if (sizeLine == null)
                    throw new IOException("connection closed before a chunk header");
                // Chunk extensions after ';' are ignored.
                int semi = sizeLine.IndexOf(';');
                string hex = semi < 0 ? sizeLine : sizeLine.Substring(0, semi);
                hex = hex.Trim(new char[] { ' ', '\t' });
                // At most 15 hex digits is at most 2^60 - 1, so the parsed size stays positive and
                // fits in Int64.
                if (hex.Length == 0 || hex.Length > 15) throw Bad();
                foreach (char c in hex)
                    if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')
                        || (c >= 'A' && c <= 'F'))) throw Bad();
                long size = Int64.Parse(hex, NumberStyles.AllowHexSpecifier,
                    CultureInfo.InvariantCulture);
                if (size == 0)
                {
                    // trailer section: bounded header-style lines until blank
                    int total = 0, n = 0;
                    while (true)
                    {
                        string t = r.ReadLine(MaxHeaderBytes, out raw);
                        if (t == null) throw new IOException("connection closed inside the trailer");
                        total += raw;
                        // Trailer bytes count against MaxHeaderBytes. The line limit includes the
                        // blank terminator: 100 trailer fields plus the blank line.
                        if (total > MaxHeaderBytes || ++n > MaxHeaders + 1) throw Bad();
                        if (t.Length == 0) break;
                    }
                    break;
                }
                // The check happens before any chunk data is read. With maxBytes of 1 MiB and 700
                // KiB already held, a 400 KiB chunk is refused with 413.
                if (body.Length + size > maxBytes)
                    throw new HttpMiniException(413, "too_large");
                body.Append(r, size);
                // With max 0, any data byte before the line end gives a 400, so chunk data must be
                // followed immediately by CRLF or LF.
                string eol = r.ReadLine(0, out raw);          // the chunk CRLF
                if (eol == null) throw new IOException("connection closed after a chunk");
                if (eol.Length != 0) throw Bad();
            }
            req.Body = body;
        }

        /// <summary>Reason phrase for a status code (fallback "Status").</summary>
        public static string Reason(int status)
        {
            switch (status)
            {
                case 100: return "Continue";
                case 200: return "OK";
                case 201: return "Created";
                case 202: return "Accepted";
                case 204: return "No Content";
                case 304: return "Not Modified";
                case 400: return "Bad Request";
                case 401: return "Unauthorized";
                case 402: return "Payment Required";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 408: return "Request Timeout";
                case 409: return "Conflict";
                case 411: return "Length Required";
                case 413: return "Payload Too Large";
                case 415: return "Unsupported Media Type";
                case 421: return "Misdirected Request";
                case 429: return "Too Many Requests";
                case 500: return "Internal Server Error";
                case 502: return "Bad Gateway";
                case 503: return "Service Unavailable";
                case 504: return "Gateway Timeout";
                default: return "Status";
            }
        }

        /// <summary>Strip CR/LF so a response header can never smuggle lines.</summary>
        private static string Clean(string s)
        {
            // null becomes empty. Only CR and LF are removed; other characters pass unchanged.
            if (s == null) return "";
            return s.Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Serialise an HTTP/1.1 response head.  Never emits CRLF inside a
        /// header value (cleaned), so a value can never split a header.
        /// </summary>
        public static void WriteHead(Stream s, int status,
            IList<KeyValuePair<string, string>> headers)
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append("HTTP/1.1 ").Append(status.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(Reason(status)).Append("\r\n");
            if (headers != null)
                foreach (KeyValuePair<string, string> kv in headers)
                    sb.Append(Clean(kv.Key)).Append(": ")
                        .Append(Clean(kv.Value)).Append("\r\n");
            sb.Append("\r\n");
            byte[] hb = Latin1.GetBytes(sb.ToString());
            s.Write(hb, 0, hb.Length);
            s.Flush();
        }

        /// <summary>
        /// HTTP/1.1 chunk of exactly n bytes from a caller buffer.  scratch
        /// (when large enough) holds the chunk head+body+CRLF and is reused
        /// per call; pass null to allocate.
        /// </summary>
        public static void WriteChunk(Stream s, byte[] data, int off, int n,
            byte[] scratch)
        {
            // A zero-size chunk would mark the end of the stream, so n of 0 or less writes
            // nothing. EndChunks ends the stream.
            if (n <= 0) return;
            // Sizes are lowercase hex without leading zeros: n = 300 gives "12c\r\n".
            byte[] head = Encoding.ASCII.GetBytes(
                n.ToString("x", CultureInfo.InvariantCulture) + "\r\n");
            int need = head.Length + n + 2;
            // scratch is used only when it holds head, data and CRLF; otherwise a fresh array is
            // allocated.
            byte[] b = scratch != null && scratch.Length >= need
                ? scratch : new byte[need];
            Buffer.BlockCopy(head, 0, b, 0, head.Length);
            Buffer.BlockCopy(data, off, b, head.Length, n);
            b[head.Length + n] = 13;
            b[head.Length + n + 1] = 10;
            s.Write(b, 0, need);
            s.Flush();
        }

        /// <summary>Write the terminating zero-chunk.</summary>
        public static void EndChunks(Stream s)
        {
            s.Write(LastChunk, 0, LastChunk.Length);
            s.Flush();
        }

        /// <summary>
        /// Serialise one complete, fixed-length response.
        /// Adds Content-Length + Connection: close.
        /// </summary>
        public static void WriteFixed(Stream s, int status, string contentType,
            byte[] body, IList<KeyValuePair<string, string>> extra)
        {
            // A null body is sent as Content-Length: 0.
            if (body == null) body = new byte[0];
            List<KeyValuePair<string, string>> hs =
                new List<KeyValuePair<string, string>>();
            if (contentType != null)
                hs.Add(new KeyValuePair<string, string>("Content-Type", contentType));
            hs.Add(new KeyValuePair<string, string>("Content-Length",
                body.Length.ToString(CultureInfo.InvariantCulture)));
            hs.Add(new KeyValuePair<string, string>("Cache-Control", "no-store"));
            // Extra headers are appended as given, after the fixed ones. Connection: close is
            // always the last header.
            if (extra != null) hs.AddRange(extra);
            hs.Add(new KeyValuePair<string, string>("Connection", "close"));
            StringBuilder sb = new StringBuilder(256);
            sb.Append("HTTP/1.1 ").Append(status.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(Reason(status)).Append("\r\n");
            foreach (KeyValuePair<string, string> kv in hs)
                sb.Append(Clean(kv.Key)).Append(": ").Append(Clean(kv.Value))
                    .Append("\r\n");
            sb.Append("\r\n");
            byte[] hb = Latin1.GetBytes(sb.ToString());
            // Head and body are copied into one buffer and sent in a single write.
            byte[] one = new byte[hb.Length + body.Length];
            Buffer.BlockCopy(hb, 0, one, 0, hb.Length);
            Buffer.BlockCopy(body, 0, one, hb.Length, body.Length);
            s.Write(one, 0, one.Length);
            s.Flush();
        }

        /// <summary>Sanitised error-code JSON body (a–z0–9_ only).</summary>
        public static byte[] ErrorJson(string code)
        {
            StringBuilder sb = new StringBuilder();
            // Everything outside a to z, 0 to 9 and '_' is dropped, uppercase included: "Bad-Req"
            // becomes "adeq". With this set no JSON escaping is needed.
            foreach (char c in (code ?? ""))
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')
                    sb.Append(c);
            // An empty result becomes "error". The message repeats the code.
            string cc = sb.Length == 0 ? "error" : sb.ToString();
            return Encoding.ASCII.GetBytes("{\"error\":{\"type\":\"wtm_local\","
                + "\"code\":\"" + cc + "\",\"message\":\"" + cc + "\"}}");
        }

        /// <summary>
        /// Linger-then-close: after the caller has written its last response,
        /// call this BEFORE the socket closes.  It shuts the write side (FIN)
        /// then drains the read side into EOF — or max ms / max bytes, never
        /// indefinitely — so a client upload can never RST away an answer
        /// already in flight.
        /// </summary>
        public static void LingerClose(TcpClient c, int maxMs, long maxBytes)
        {
            if (c == null) return;
            // Every exit path — not just the success path — closes the socket.
            try
            {
                Socket sock = c.Client;
                if (sock != null)
                {
                    // Shutting the send side signals end of response. A failure here is ignored,
                    // and draining still runs.
                    try { sock.Shutdown(SocketShutdown.Send); }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                    byte[] buf = new byte[MaxHeaderBytes];
                    long drained = 0;
                    Stopwatch sw = Stopwatch.StartNew();
                    // Draining stops at whichever comes first: maxBytes drained, maxMs elapsed,
                    // EOF, or an exception. A single receive can overshoot maxBytes by less than
                    // 64 KiB.
                    while (drained < maxBytes)
                    {
                        long left = maxMs - sw.ElapsedMilliseconds;
                        if (left <= 0) break;
                        // The Poll timeout is in microseconds, and each wait is capped at 1 s so
                        // the deadline is re-checked at least once a second. With 2,500 ms left,
                        // the wait is 1,000,000 µs.
                        if (sock.Poll((int)Math.Min(left, 1000) * 1000,
                            SelectMode.SelectRead))
                        {
                            int n = sock.Receive(buf, 0, buf.Length, SocketFlags.None);
                            // Poll also reports readable at EOF, where Receive returns 0.
                            if (n <= 0) break;               // EOF
                            drained += n;
                        }
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (IOException) { }
            catch (InvalidOperationException) { }
            finally
            {
                // This runs on every exit path, including after a caught exception.
                try { c.Close(); }
                catch (Exception) { }
            }
        }
    }
}
