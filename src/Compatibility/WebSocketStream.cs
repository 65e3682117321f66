/*
 * Turns a connected byte stream into a client WebSocket. The constructor sends an upgrade request
 * with a random key and blocks in VerifyHandshake until the response headers are read and checked.
 * After that, Read unwraps unmasked server frames into payload bytes and answers pings, while
 * Write wraps caller bytes into masked binary frames through Frame. Reads keep per-message state
 * in offset, received, messageSize, fragmented and ended, and all writes, including pongs sent
 * from Read, serialize on writeGate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
namespace SoldeLin.Compatibility
{
    // Client-side RFC 6455 binary stream with strict masking/fragmentation checks.
    public sealed class WebSocketStream : Stream
    {
        /// <summary>
        /// received and offset hold the unread rest of the last data frame, fragmented means a
        /// continuation frame must come next, and ended stays set once a close frame arrives.
        /// </summary>
        private readonly Stream inner; private int offset; private byte[] received=new byte[0]; private bool ended,fragmented;private int messageSize;private readonly object writeGate=new object();
        public WebSocketStream(Stream stream, string host, string path)
        {
            inner = stream; var k = new byte[16]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(k);
            var key = Convert.ToBase64String(k);
            var h = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: " + host + "\r\nConnection: Upgrade\r\nUpgrade: websocket\r\nSec-WebSocket-Version: 13\r\nSec-WebSocket-Key: " + key + "\r\n\r\n");
            inner.Write(h,0,h.Length); inner.Flush();
            VerifyHandshake(inner,key);
        }
        internal static void VerifyHandshake(Stream stream, string key)
        {
            var bytes=new List<byte>();
            // Reads one byte at a time so that nothing after the blank line is taken from inner,
            // because those bytes belong to the first frame. Only bytes 1..127 are allowed, at
            // most 8192 of them.
            do{int v=stream.ReadByte();if(v<1||v>127||bytes.Count>=8192)throw new InvalidDataException("WebSocket handshake bounds");bytes.Add((byte)v);int n=bytes.Count;if(n>=4&&bytes[n-4]==13&&bytes[n-3]==10&&bytes[n-2]==13&&bytes[n-1]==10)break;}
            while(true);
            var lines=Encoding.ASCII.GetString(bytes.ToArray()).Split(new[]{"\r\n"},StringSplitOptions.None);if(!lines[0].StartsWith("HTTP/1.1 101 ",StringComparison.Ordinal)&&lines[0]!="HTTP/1.1 101")throw new InvalidDataException("WebSocket upgrade status");
            // Header parsing stops at the first empty line. A line starting with whitespace, a
            // name with characters other than letters, digits or hyphens, or a name repeated in
            // any letter case is rejected.
            var headers=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);for(int i=1;i<lines.Length&&lines[i].Length>0;i++){int colon=lines[i].IndexOf(':');if(colon<1||char.IsWhiteSpace(lines[i][0]))throw new InvalidDataException("WebSocket header");var name=lines[i].Substring(0,colon);if(!System.Linq.Enumerable.All(name,x=>char.IsLetterOrDigit(x)||x=='-'))throw new InvalidDataException("WebSocket header name");if(headers.ContainsKey(name))throw new InvalidDataException("Duplicate WebSocket header");headers.Add(name,lines[i].Substring(colon+1).Trim());}
            String connection;bool tokenized=false;if(headers.TryGetValue("Connection",out connection))foreach(var part in connection.Split(',')){if(part.Trim().Equals("upgrade",StringComparison.OrdinalIgnoreCase))tokenized=true;}
            string expected;using(var sha=SHA1.Create())expected=Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key+"258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));String value,upgrade;
            // Connection must list upgrade as one of its tokens, Upgrade must be websocket, and
            // the accept value must match; any extension, subprotocol or body-length header fails
            // the handshake.
            if(!headers.TryGetValue("Upgrade",out upgrade)||!upgrade.Equals("websocket",StringComparison.OrdinalIgnoreCase)||!tokenized||!headers.TryGetValue("Sec-WebSocket-Accept",out value)||value!=expected||headers.ContainsKey("Sec-WebSocket-Extensions")||headers.ContainsKey("Sec-WebSocket-Protocol")||headers.ContainsKey("Content-Length")||headers.ContainsKey("Transfer-Encoding"))throw new InvalidDataException("WebSocket upgrade verification");
        }
        private int Byte()
        {
            int v = inner.ReadByte();
            if (v < 0) throw new EndOfStreamException("WebSocket frame ended");
            return v;
        }
        private byte[] Exact(int count)
        {
            var buffer = new byte[count];
            for (int at = 0; at < count; )
            {
                int n = inner.Read(buffer, at, count - at);
                if (n == 0) throw new EndOfStreamException("WebSocket payload ended");
                at += n;
            }
            return buffer;
        }
        public override int Read(byte[] buffer, int at, int count)
        {
            if (buffer == null || at < 0 || count < 0 || at > buffer.Length - count) throw new ArgumentException("Read bounds");
            if (count == 0) return 0;
            int empty=0;
            // Each frame read in one call counts toward a limit of 32, and only a data frame with
            // payload ends the loop.
            while (offset == received.Length)
            {
                if (ended) return 0;
                if (empty>=32) throw new InvalidDataException("Excessive empty WebSocket frames");
                int b0 = Byte(), b1 = Byte();
                int opcode = b0 & 0x0f; bool final = (b0 & 0x80) != 0;
                if ((b0 & 0x70) != 0 || (b1 & 0x80) != 0) throw new InvalidDataException("Invalid server WebSocket flags");
                int length = b1 & 0x7f;
                // Lengths must use the shortest form: 16-bit lengths need 126..65535, and the
                // 64-bit form, whose top five bytes must be zero, needs at least 65536, so with
                // the cap below it can only carry exactly 65536.
                if (length == 126) { length = Byte() << 8 | Byte(); if(length<126)throw new InvalidDataException("Noncanonical WebSocket length");}
                else if (length == 127) { var e=Exact(8);for(int i=0;i<5;i++)if(e[i]!=0)throw new InvalidDataException("WebSocket frame limit");length=e[5]<<16|e[6]<<8|e[7];if(length<(1<<16))throw new InvalidDataException("Noncanonical WebSocket length"); }
                if (length > 65536 || opcode >= 8 && (!final || length > 125)) throw new InvalidDataException("WebSocket frame bounds");
                var frame = Exact(length);
                // A one-byte close payload throws; any other close makes this Read and every later
                // one return 0.
                if (opcode == 8) { if(length==1)throw new InvalidDataException("WebSocket close bounds");ended = true; return 0; }
                if (opcode == 9) Frame(10, frame, 0, frame.Length);
                else if (opcode != 10)
                {
                    // Only binary messages pass: opcode 2 must start a message and opcode 0 must
                    // continue one, so text frames throw.
                    if (opcode != 2 && opcode != 0 || (opcode==0&&!fragmented)||(opcode==2&&fragmented)) throw new InvalidDataException("Expected binary WebSocket continuation");
                    // Restarts on each opcode 2 frame and adds the lengths of its continuation
                    // frames, capping a whole message at 65536 bytes.
                    if(opcode==2)messageSize=0;messageSize+=length;if(messageSize>65536)throw new InvalidDataException("WebSocket message bounds");
                    fragmented=!final;
                    received = frame; offset = 0;
                }
                empty++;
            }
            // A single Read never spans frames and returns at most the rest of the current frame.
            int n = Math.Min(count, received.Length - offset);
            Buffer.BlockCopy(received, offset, buffer, at, n); offset += n; return n;
        }
        private void Frame(int opcode, byte[] buffer, int at, int count)
        {
            lock(writeGate){
                var mask = new byte[4]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(mask);
                // A payload of 300 bytes uses the 4-byte header: payload[1] = 0xfe, payload[2] = 1
                // and payload[3] = 44, making 308 bytes with the mask.
                int extended = count < 126 ? 2 : count <= 65535 ? 4 : 10;
                var payload = new byte[extended + 4 + count];
                payload[0] = (byte)(0x80 | opcode);
                if (extended == 2) payload[1] = (byte)(0x80 | count);
                else if (extended == 4) { payload[1] = 0xfe; payload[2] = (byte)(count >> 8); payload[3] = (byte)count; }
                else { payload[1] = 0xff; payload[7] = (byte)(count >> 16); payload[8] = (byte)(count >> 8); payload[9] = (byte)count; }
                Buffer.BlockCopy(mask, 0, payload, extended, 4);
                for (int i = 0; i < count; i++) payload[extended + 4 + i] = (byte)(buffer[at + i] ^ mask[i % 4]);
                inner.Write(payload, 0, payload.Length); inner.Flush();
            }
        }
        public override void Write(byte[] buffer, int at, int count)
        {
            if (buffer == null || at < 0 || count < 0 || at > buffer.Length - count) throw new ArgumentException("Write bounds");
            // Each chunk of up to 65536 bytes is sent as its own final binary frame, so 150000
            // bytes become frames of 65536, 65536 and 18928 bytes; a count of 0 sends nothing.
            while (count > 0)
            {
                int n = Math.Min(count, 65536);
                Frame(0x2, buffer, at, n); at += n; count -= n;
            }
        }
        public override bool CanRead { get { return inner.CanRead; } }
        public override bool CanWrite { get { return inner.CanWrite; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanTimeout { get { return inner.CanTimeout; } }
        public override int ReadTimeout { get { return inner.ReadTimeout; } set { inner.ReadTimeout = value; } }
        public override int WriteTimeout { get { return inner.WriteTimeout; } set { inner.WriteTimeout = value; } }
        public override void Flush() { inner.Flush(); }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}
