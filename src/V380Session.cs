/*
 * Logs in to one camera, opens its video channel, reassembles and where needed decrypts video
 * frames, and re-serves them to any number of local clients over one loopback TCP port. The
 * constructor starts two background tasks. Receive authenticates, requests the stream and fills a
 * shared packet list. Accept hands each local connection to Feed, which drains that list in
 * sequence order. The list, the sequence counter and the cached byte total are guarded by gate,
 * whose pulses wake waiting feeders on new packets, on errors and on disposal; SendPtz writes on
 * the same camera connection once Receive reaches the packet stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalsaLor
{
public sealed class V380Session : IDisposable
{
    private readonly Uri camera;
    private TcpListener listener;
    private TcpClient remote;
    private volatile bool disposed;
    private long sequence;
    private int cachedBytes;
    public int Users;
    public long VideoBytes;
    public string Address;
    public int ReportedFrameRate;
    public long ReceivedFrames;
    private DateTime firstFrameAt;
    private DateTime lastFrameAt;

    public double FrameRate
    {
        get
        {
            // A rate reported inside the frames wins; otherwise it is derived from arrival times,
            // e.g. 31 frames over 2 seconds gives (31-1)/2 = 15, and with 5 or fewer frames the
            // fallback is 15.
            if (ReportedFrameRate >= 1 && ReportedFrameRate <= 120)
                return ReportedFrameRate;
            double seconds = (lastFrameAt - firstFrameAt).TotalSeconds;
            return ReceivedFrames > 5 && seconds > 0 ? (ReceivedFrames - 1) / seconds : 15;
        }
    }
    private readonly object controlGate = new object();
    private readonly object gate = new object();
    private readonly List<Packet> packets = new List<Packet>();
    public volatile string Error = "";
    public string Stage = "Anmeldung";

    public V380Session(string url)
    {
        camera = new Uri(url);
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Address = "lavf://tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        // Address is usable at once, before login has finished; clients that connect early simply
        // wait in Feed for the first packet.
        Task.Factory.StartNew(Accept, TaskCreationOptions.LongRunning);
        Task.Factory.StartNew(Receive, TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// BitConverter writes in host byte order, the same order used when replies are read back with
    /// BitConverter elsewhere in this class.
    /// </summary>
    private static void Put(byte[] b, int offset, uint value)
    {
        Buffer.BlockCopy(BitConverter.GetBytes(value), 0, b, offset, 4);
    }

    private static void Put16(byte[] b, int offset, ushort value)
    {
        Buffer.BlockCopy(BitConverter.GetBytes(value), 0, b, offset, 2);
    }

    /// <summary>
    /// Read may return fewer bytes than asked, so this loops until the buffer is full; a zero
    /// return means the peer closed and becomes an IOException that ends the caller's loop.
    /// </summary>
    private static void ReadAll(Stream s, byte[] b)
    {
        int n = 0;
        while (n < b.Length)
        {
            int r = s.Read(b, n, b.Length - n);
            if (r == 0) throw new IOException("Verbindung beendet.");
            n += r;
        }
    }

    /// <summary>
    /// Reads the fixed 26-byte head, then gathers extra bytes until the stream stays quiet: the
    /// first window is 60 ms and each chunk pushes the deadline to 30 ms after its arrival; more
    /// than 4096 bytes in total aborts.
    /// </summary>
    private static byte[] ReadStreamReply(NetworkStream stream)
    {
        byte[] head = new byte[26];
        ReadAll(stream, head);
        using (MemoryStream response = new MemoryStream())
        {
            response.Write(head, 0, head.Length);
            byte[] chunkBytes = new byte[1024];
            DateTime until = DateTime.UtcNow.AddMilliseconds(60);
            while (DateTime.UtcNow < until)
            {
                if (!stream.DataAvailable)
                {
                    System.Threading.Thread.Sleep(5);
                    continue;
                }
                int r = stream.Read(chunkBytes, 0, chunkBytes.Length);
                if (r == 0) break;
                response.Write(chunkBytes, 0, r);
                if (response.Length > 4096) throw new IOException("Ungewöhnlich lange V380-Videoantwort.");
                until = DateTime.UtcNow.AddMilliseconds(30);
            }
            return response.ToArray();
        }
    }

    private static TcpClient Connect(Uri uri)
    {
        TcpClient c = new TcpClient();
        // Port 8800 is used when the URL gives none; the connect is bounded to 5 seconds and the
        // client is disposed before throwing on timeout or a failed connect.
        bool connected; try { connected = c.ConnectAsync(uri.Host, uri.Port > 0 ? uri.Port : 8800).Wait(5000); } catch (AggregateException) { connected = false; }
        if (!connected) { c.Dispose(); throw new IOException("Kamera nicht erreichbar."); }
        c.NoDelay = true;
        c.ReceiveTimeout = 8000;
        c.SendTimeout = 5000;
        return c;
    }

    private static uint DeviceId(Uri uri)
    {
        uint id;
        // The device id is the URL path without slashes, e.g. a path of /12345678 gives 12345678;
        // a non-numeric path or one beyond the uint range throws.
        if (!uint.TryParse(uri.AbsolutePath.Trim('/'), out id)) throw new Exception("Ungültige V380-Geräte-ID.");
        return id;
    }

    /// <summary>
    /// Returns 64 bytes: 16 random alphanumeric characters followed by the password, zero-padded or
    /// truncated to 48 bytes, encrypted with AES-ECB twice, first with a fixed key and then with
    /// those 16 characters as the key.
    /// </summary>
    private static byte[] EncryptPassword(string password)
    {
        byte[] suffix = new byte[16];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(suffix);
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        for (int i = 0; i < 16; i++) suffix[i] = (byte)alphabet[suffix[i] % alphabet.Length];
        byte[] block = new byte[48];
        byte[] passwordBytes = Encoding.ASCII.GetBytes(password);
        Buffer.BlockCopy(passwordBytes, 0, block, 0, Math.Min(passwordBytes.Length, block.Length));
        // The order matters: the fixed key is applied first and the random suffix second, and the
        // suffix is also sent in clear so the two layers can be matched.
        foreach (byte[] key in new[] { Encoding.ASCII.GetBytes("PLACEHOLDER_KEY!"), suffix })
        using (Aes aes = Aes.Create())
        {
            aes.Key = key;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
                block = encryptor.TransformFinalBlock(block, 0, block.Length);
        }
        return suffix.Concat(block).ToArray();
    }

    /// <summary>
    /// Sends a 520-byte login frame on its own short connection and reads exactly 256 bytes back;
    /// the reply must have type 1168 and status 1001. The user name defaults to the decimal device
    /// id when the URL has none, and a missing password becomes empty.
    /// </summary>
    private static byte[] Authenticate(Uri uri)
    {
        uint id = DeviceId(uri);
        string[] cred = uri.UserInfo.Split(new[] { ':' }, 2);
        string user = string.IsNullOrEmpty(cred[0]) ? id.ToString() : Uri.UnescapeDataString(cred[0]);
        string pass = cred.Length > 1 ? Uri.UnescapeDataString(cred[1]) : "";
        byte[] frame = new byte[520];
        // Fixed header fields come first; the user name goes at offset 49 (at most 32 bytes) and
        // the 64-byte encrypted password at offset 81.
        Put(frame, 0, 1167); Put(frame, 4, 120); frame[8] = 31; Put(frame, 9, 1); Put(frame, 13, id);
        byte[] userBytes = Encoding.ASCII.GetBytes(user);
        Buffer.BlockCopy(userBytes, 0, frame, 49, Math.Min(32, userBytes.Length));
        Buffer.BlockCopy(EncryptPassword(pass), 0, frame, 81, 64);
        using (TcpClient client = Connect(uri))
        {
            NetworkStream s = client.GetStream();
            s.Write(frame, 0, frame.Length);
            byte[] response = new byte[256];
            ReadAll(s, response);
            uint type = BitConverter.ToUInt32(response, 0), status = BitConverter.ToUInt32(response, 4);
            if (type != 1168) throw new Exception("V380-Anmeldeprotokoll wird von der Kamera nicht akzeptiert.");
            if (status == 1011) throw new Exception("Lokaler V380-Benutzername abgelehnt (1011). Zugang in V380Pro prüfen.");
            if (status == 1018) throw new Exception("V380-Geräte-ID abgelehnt (1018).");
            if (status == 1012) throw new Exception("Lokales V380-Gerätepasswort abgelehnt (1012).");
            if (status != 1001) throw new Exception("V380-Anmeldung abgelehnt (" + status + ").");
            return response;
        }
    }

    /// <summary>
    /// Only runs the login and reports success or the exception message; no session or listener is
    /// created, and byte 12 shown is the same byte Receive treats as the profile.
    /// </summary>
    public static string Probe(string url)
    {
        try
        {
            byte[] response = Authenticate(new Uri(url));
            return "OK · lokaler Kamerazugang bestätigt · Protokoll " + response[12];
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>
    /// Runs login, key setup, video login, start command and then the packet loop; Stage names the
    /// current step so an error message tells which one failed, and SendPtz checks it.
    /// </summary>
    private void Receive()
    {
        try
        {
            byte[] response = Authenticate(camera);
            uint streamId = BitConverter.ToUInt32(response, 13);
            byte profile = response[12];
            byte[] key = new byte[16];
            // The 16-byte key is the stream id from the login reply in its first 4 bytes followed
            // by 12 fixed bytes.
            Put(key, 0, streamId);
            Buffer.BlockCopy(BitConverter.GetBytes(7025935677968906588UL), 0, key, 4, 8);
            Put(key, 12, 0x82800DF0);
            Stage = "Videoanmeldung";
            remote = Connect(camera);
            // Dispose may have run while connecting; returning here still reaches the finally
            // block, which closes the new socket.
            if (disposed) return;
            NetworkStream s = remote.GetStream();
            byte[] request = new byte[256];
            Put(request, 0, 301); Put(request, 4, DeviceId(camera)); Put16(request, 12, 20); Put(request, 14, streamId);
            Put(request, 22, 4096); Put(request, 26, 1);
            s.Write(request, 0, request.Length);
            byte[] streamResponse = ReadStreamReply(s);
            // The video login reply must have type 401 and a non-negative status; the value at
            // offset 8 selects the decryption layout used by Extract.
            if (BitConverter.ToUInt32(streamResponse, 0) != 401 || BitConverter.ToInt32(streamResponse, 4) < 0)
                throw new Exception("V380-Videoanmeldung nicht unterstützt (" + BitConverter.ToInt32(streamResponse,4) + ").");
            ushort communication = BitConverter.ToUInt16(streamResponse, 8);
            Stage = "Videopakete";
            byte[] start = new byte[256];
            Put(start, 0, 303);
            Put16(start, 4, 12289);
            s.Write(start, 0, start.Length);
            byte[] header = new byte[12];
            MemoryStream image = new MemoryStream();
            int got = 0, total = 0;
            byte kind = 0;
            while (!disposed)
            {
                // Each packet has a 12-byte header: byte 0 must be 127, byte 1 is the packet kind,
                // bytes 3-4 the part count, 5-6 the part index and 7-8 the payload length.
                ReadAll(s, header);
                if (header[0] != 127) throw new IOException("Unbekanntes V380-Videoprotokoll.");
                int count = BitConverter.ToUInt16(header, 3), index = BitConverter.ToUInt16(header, 5), length = BitConverter.ToUInt16(header, 7);
                if (length > 65500 || count < 1 || index >= count) throw new IOException("Ungültiges V380-Videopaket.");
                byte[] data = new byte[length];
                ReadAll(s, data);
                // These kinds are still read in full to keep the stream aligned, but are dropped.
                if (header[1] == 0x5B || header[1] == 0x1A || header[1] == 0x16) continue;
                if (index == 0) { image.SetLength(0); got = 0; total = count; kind = header[1]; }
                // A part out of order or with a changed count discards the partial frame until the
                // next index 0, e.g. parts 0, 1, 3 of 4: at part 3 got is 2, so the frame is
                // thrown away.
                if (index != got || count != total) { image.SetLength(0); got = 0; continue; }
                if (image.Length + length > 8 * 1024 * 1024) throw new IOException("V380-Bild überschreitet Puffergrenze.");
                image.Write(data, 0, data.Length);
                got++;
                // Only the last part completes a frame.
                if (index + 1 != count) continue;
                byte[] frame = image.ToArray();
                // A profile above 30 means the payload is encrypted; frames Extract cannot
                // recognise are skipped without counting.
                byte[] output = Extract(frame, key, profile > 30, communication);
                if (output == null) continue;
                if (frame.Length >= 8)
                {
                    // Bytes 6-7 of the reassembled frame are taken as a reported rate, kept only
                    // within 1 to 120.
                    int reported = BitConverter.ToUInt16(frame, 6);
                    if (reported >= 1 && reported <= 120)
                        ReportedFrameRate = reported;
                }
                lastFrameAt = DateTime.UtcNow;
                if (ReceivedFrames == 0) firstFrameAt = lastFrameAt;
                ReceivedFrames++;
                // Kind 0 or 0x28 marks a keyframe, which makes Publish reset the cache.
                Publish(output, kind == 0 || kind == 0x28);
                VideoBytes += output.Length;
            }
        }
        catch (Exception e)
        {
            if (!disposed)
            {
                // Error is never cleared here, so the session stays failed until the hub disposes
                // it; pulsing gate makes waiting feeders see the error and stop.
                Error = "V380 " + Stage + ": " + e.Message;
                lock (gate) Monitor.PulseAll(gate);
            }
        }
        finally { if (remote != null) remote.Close(); }
    }

    public void SendPtz(double x, double y)
    {
        // controlGate keeps two commands from interleaving on the stream; only the sign of x and y
        // is used, each picking one byte, and (0, 0) stops movement.
        lock (controlGate)
        {
            if (disposed || remote == null || Stage != "Videopakete" || Error != "")
                throw new IOException("V380-Livebild ist nicht verbunden.");
            byte[] command = new byte[16];
            command[0] = 0xAA;
            command[4] = 0xE8; command[5] = 0x03; command[6] = 0xE8; command[7] = 0x03;
            command[8] = x < 0 ? (byte)0xE9 : x > 0 ? (byte)0xEA : (byte)0xE8;
            command[9] = 0x03; command[10] = y > 0 ? (byte)0xEB : y < 0 ? (byte)0xEC : (byte)0xE8; command[11] = 0x03;
            command[14] = 0x01;
            remote.GetStream().Write(command, 0, command.Length);
        }
    }

    /// <summary>
    /// Tries header offsets in the fixed order 16, 0, 4, 8, 12, 20; for encrypted frames it tries
    /// the decrypted bytes first and then the raw ones. The first candidate with an H.264 start
    /// code 00 00 01 within the first 32 bytes is returned from that code, or one starting with the
    /// JPEG marker FF D8 is returned whole; otherwise null.
    /// </summary>
    private static byte[] Extract(byte[] frame, byte[] key, bool encrypted, ushort communication)
    {
        foreach (int skip in new[] { 16, 0, 4, 8, 12, 20 })
        {
            if (frame.Length - skip < 5) continue;
            byte[] content = new byte[frame.Length - skip];
            Buffer.BlockCopy(frame, skip, content, 0, content.Length);
            for (int attempt = 0; attempt < (encrypted ? 2 : 1); attempt++)
            {
                byte[] candidate = (byte[])content.Clone();
                if (encrypted && attempt == 0)
                    using (Aes aes = Aes.Create())
                    {
                        aes.Key = key; aes.Mode = CipherMode.ECB; aes.Padding = PaddingMode.None;
                        using (ICryptoTransform decryptor = aes.CreateDecryptor())
                        if (communication == 21)
                        {
                            // All whole 16-byte blocks are decrypted in place and any remainder
                            // left as is, e.g. 100 bytes decrypts 96.
                            int cryptable = candidate.Length / 16 * 16;
                            decryptor.TransformBlock(candidate, 0, cryptable, candidate, 0);
                        }
                        else
                        {
                            // Otherwise the first 64 of every 80 bytes are decrypted, e.g. 200
                            // bytes decrypts offsets 0 and 80; 160 is skipped since 160 + 64
                            // exceeds 200.
                            for (int i = 0; i + 64 <= candidate.Length; i += 80) decryptor.TransformBlock(candidate, i, 64, candidate, i);
                        }
                    }
                // The bound keeps candidate[i + 3] inside the array.
                for (int i = 0; i < Math.Min(32, candidate.Length - 4); i++)
                {
                    if (candidate[i] == 0 && candidate[i + 1] == 0 && candidate[i + 2] == 1 && (candidate[i + 3] & 0x80) == 0)
                        return candidate.Skip(i).ToArray();
                    if (i == 0 && candidate[0] == 0xFF && candidate[1] == 0xD8) return candidate;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A keyframe empties the cache so a new reader starts on it; the oldest packets are evicted
    /// while over 4 MiB, but the newest is always kept. Sequence numbers only grow, which Feed
    /// relies on.
    /// </summary>
    private void Publish(byte[] bytes, bool keyframe)
    {
        lock (gate)
        {
            if (keyframe) { packets.Clear(); cachedBytes = 0; }
            packets.Add(new Packet { Sequence = ++sequence, Bytes = bytes });
            cachedBytes += bytes.Length;
            while (cachedBytes > 4 * 1024 * 1024 && packets.Count > 1) { cachedBytes -= packets[0].Bytes.Length; packets.RemoveAt(0); }
            Monitor.PulseAll(gate);
        }
    }

    /// <summary>
    /// Each client gets its own Feed task; any accept failure, including the listener being stopped
    /// by Dispose, ends the loop, and Error is set only when not disposed.
    /// </summary>
    private void Accept()
    {
        while (!disposed)
        {
            TcpClient client = null;
            try { client = listener.AcceptTcpClient(); client.NoDelay = true; client.SendTimeout = 4000; Task.Factory.StartNew(() => Feed(client), TaskCreationOptions.LongRunning); }
            catch { if (!disposed) Error = "Lokaler Videokanal konnte nicht geöffnet werden."; break; }
        }
    }

    /// <summary>
    /// next starts at 0, so a new client first gets the oldest cached packet, normally the last
    /// keyframe, then each later packet once. If packets were evicted, FirstOrDefault jumps to the
    /// oldest one left. The write happens outside the lock so a slow client never blocks Publish; a
    /// failed write ends this client only.
    /// </summary>
    private void Feed(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream output = client.GetStream();
                long next = 0;
                while (!disposed)
                {
                    Packet p;
                    lock (gate)
                    {
                        while (!disposed && Error == "" && (packets.Count == 0 || packets[packets.Count - 1].Sequence < next)) Monitor.Wait(gate, 1000);
                        if (disposed || Error != "") break;
                        p = packets.FirstOrDefault(v => v.Sequence >= next);
                        if (p != null) next = p.Sequence + 1;
                    }
                    if (p != null) output.Write(p.Bytes, 0, p.Bytes.Length);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// The flag is set first so loops stop and catch blocks leave Error alone; stopping the
    /// listener breaks Accept, closing remote breaks Receive's blocking read, and the pulse wakes
    /// feeders.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        try { listener.Stop(); } catch { }
        try { if (remote != null) remote.Close(); } catch { }
        lock (gate) { packets.Clear(); Monitor.PulseAll(gate); }
    }

    private class Packet { public long Sequence; public byte[] Bytes; }
}
}
