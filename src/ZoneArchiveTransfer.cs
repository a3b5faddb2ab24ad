/*
 * Sends saved zone bundles from the server to the player each queued archive belongs to, and
 * installs them on the receiving side. Update is called every frame and drives the work. It keeps
 * a Link per peer, probes peers for support, and lets the server run at most one Upload at a time,
 * prepared on a worker task. The receiver keeps at most one Download. Both sides exchange one-byte
 * Message packets over a single RPC: Offer, Accept, then ordered Chunk packets with SHA-256
 * hashes, and finally Installed, Decline or Cancel. The host's own player uses the Local link,
 * whose packets loop straight back into ReceivePacket without touching the network.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;

namespace ZoneSavior
{
    internal static class ZoneArchiveTransfer
    {
        /// <summary>
        /// Wire opcodes, written as the first byte of every packet. Capable, Accept, Installed and
        /// Decline travel to the sending server; Probe, Offer, Chunk and Cancel travel to the
        /// receiver.
        /// </summary>
        private enum Message : byte
        {
            Probe,
            Capable,
            Offer,
            Accept,
            Chunk,
            Installed,
            Decline,
            Cancel
        }

        /// <summary>
        /// One known peer; a null Peer stands for the host's own player on the Local link.
        /// </summary>
        private sealed class Link
        {
            public readonly ZNetPeer Peer;
            public bool Capable;
            /// <summary>
            /// Realtime before which TryStart will not query the queue for this link again: 5 s
            /// after each attempt, 2 s after a finished upload and 60 s after a failure.
            /// </summary>
            public float PollAfter;
            public Link(ZNetPeer peer) { Peer = peer; }
        }

        private sealed class SourceFile
        {
            public string Name = "";
            public string Path = "";
            public long Size;
        }

        private enum SendPhase
        {
            Preparing,
            Offered,
            Sending,
            AwaitingInstall
        }

        /// <summary>
        /// Everything needed to stream one archive. Files[0] is always the in-memory manifest and
        /// the bundle files follow in manifest order, so Total counts the manifest bytes plus every
        /// bundle size.
        /// </summary>
        private sealed class Source
        {
            public byte[] Manifest = Array.Empty<byte>();
            public byte[] ManifestHash = Array.Empty<byte>();
            public SourceFile[] Files = Array.Empty<SourceFile>();
            public long Total;
        }

        /// <summary>
        /// Server-side state of the single active transfer. Index is the file in Data.Files now
        /// being streamed. Input and Hash exist only while that file is open.
        /// </summary>
        private sealed class Upload : IDisposable
        {
            /// <summary>
            /// Same size as ChunkBytes, so full chunks reuse this array instead of allocating a new
            /// one.
            /// </summary>
            public readonly byte[] Buffer = new byte[ChunkBytes];
            public Link Destination;
            public string Steam = "";
            public string Id = "";
            public Task<Source> Preparation;
            public Source Data;
            public SendPhase Phase;
            public float Deadline;
            public float SendAfter;
            public int Index;
            public Stream Input;
            public SHA256 Hash;

            public void Dispose()
            {
                Input?.Dispose();
                Hash?.Dispose();
            }
        }

        /// <summary>
        /// Receiver-side state. Stage stays empty until the install check says the archive is
        /// missing, and chunks are ignored until then. Written counts bytes across all files and
        /// must reach Total exactly.
        /// </summary>
        private sealed class Download : IDisposable
        {
            public Link Sender;
            public string Id = "";
            public string Stage = "";
            public byte[] ManifestHash = Array.Empty<byte>();
            public int FileCount;
            public int Index;
            public long Total;
            public long Written;
            public long FileSize;
            public float Deadline;
            public Task<bool> CheckInstalled;
            public Task Publishing;
            public FileStream Output;
            public SHA256 Hash;

            public void Dispose()
            {
                Output?.Dispose();
                Hash?.Dispose();
                // Once Publishing exists, that task removes the staging directory itself, so
                // Dispose leaves it alone.
                if (Stage.Length != 0 && Publishing == null)
                    ReceivedZoneArchives.DiscardStaging(Id, Stage);
            }
        }

        private const string RpcName = "zenritor.ZoneSavior_ArchiveDelivery_v1";
        private const int ChunkBytes = 48 * 1024;
        /// <summary>
        /// Exclusive bound on the bundle count, so at most 10000 bundles are allowed. With the
        /// manifest added, the receiver accepts up to 10001 files in an Offer.
        /// </summary>
        private const int MaxFiles = 10000 + 1;
        private const long MaxBundleBytes = 128L * 1024 * 1024;
        private const long MaxTransferBytes = 512L * 1024 * 1024;
        private const float TimeoutSeconds = 180f;
        private static readonly Dictionary<ZNetPeer, Link> Links = new Dictionary<ZNetPeer, Link>();
        /// <summary>
        /// Link for the host's own player. It lives across worlds, so Shutdown only resets its poll
        /// time.
        /// </summary>
        private static readonly Link Local = new Link(null);
        private static readonly ConcurrentQueue<string> PendingChatReceipts =
            new ConcurrentQueue<string>();
        private static readonly FieldInfo ChatHideTimer =
            typeof(Chat).GetField("m_hideTimer", BindingFlags.NonPublic | BindingFlags.Instance);
        private static ZNet _world;
        private static Upload _send;
        private static Download _receive;
        /// <summary>
        /// A preparation or validation task that outlived its cancelled transfer. While one still
        /// runs, no new upload starts and incoming offers are declined, so old work cannot overlap
        /// new work.
        /// </summary>
        private static Task _detachedPreparation;
        private static Task _detachedValidation;
        private static float _nextPoll;

        /// <summary>
        /// Frame entry point. Any exception from a pump stops that transfer. A failed upload is
        /// deferred in the queue and the receiver is sent Cancel. A failed download sends Decline
        /// to the sender.
        /// </summary>
        internal static void Update()
        {
            var net = ZNet.instance;
            // A new or vanished ZNet means a different session, so all links and transfers from
            // the old one are torn down first.
            if (!ReferenceEquals(_world, net))
            {
                Shutdown();
                _world = net;
            }
            if (!net) return;

            var now = Time.realtimeSinceStartup;
            // Peer bookkeeping, upload starts and chat receipts run at most once per second; the
            // pumps run every frame.
            if (now >= _nextPoll)
            {
                _nextPoll = now + 1f;
                if (_detachedPreparation?.IsCompleted == true) _detachedPreparation = null;
                if (_detachedValidation?.IsCompleted == true) _detachedValidation = null;
                RefreshLinks(net, now);
                ShowChatReceipts();
            }
            if (_send != null)
            {
                try { PumpSend(_send, now); }
                catch (Exception e) { StopSend(e.Message, true); }
            }
            if (_receive != null)
            {
                try { PumpReceive(_receive, now); }
                catch (Exception e) { StopReceive(e.Message, true); }
            }
        }

        /// <summary>
        /// Keeps Links in step with the connected peers, registers the RPC handler on new ones and,
        /// on the server, tries to start the next upload.
        /// </summary>
        private static void RefreshLinks(ZNet net, float now)
        {
            var peers = net.GetPeers();
            if (Links.Count != 0)
            {
                // ToArray copies the stale peers first because Links is modified inside the loop.
                foreach (var peer in Links.Keys.Where(p => !peers.Contains(p)).ToArray())
                {
                    var link = Links[peer];
                    if (ReferenceEquals(_send?.Destination, link)) StopSend();
                    if (ReferenceEquals(_receive?.Sender, link)) StopReceive();
                    peer.m_rpc?.Unregister(RpcName);
                    Links.Remove(peer);
                }
            }

            foreach (var peer in peers)
            {
                if (peer.m_rpc == null || !peer.IsReady() || Links.ContainsKey(peer)) continue;
                // A client only ever talks to the server peer.
                if (!net.IsServer() && !ReferenceEquals(peer, net.GetServerPeer())) continue;
                var link = new Link(peer);
                Links.Add(peer, link);
                peer.m_rpc.Register<ZPackage>(RpcName, (rpc, payload) =>
                {
                    // Drops packets from a replaced RPC, an older world, a peer no longer ready,
                    // or a link that has since been removed and re-added.
                    if (!ReferenceEquals(rpc, peer.m_rpc) || !ReferenceEquals(net, ZNet.instance) ||
                        !peer.IsReady() || !Links.TryGetValue(peer, out var current) ||
                        !ReferenceEquals(current, link)) return;
                    ReceivePacket(link, payload);
                });
                // The server probes the client, and the client announces itself as Capable. Either
                // way, the server marks the link Capable once it gets a bare Capable reply.
                Send(link, Packet(net.IsServer() ? Message.Probe : Message.Capable));
            }

            // Remote capable peers are tried first. The local player is tried only if none of them
            // started an upload, since the first success returns.
            if (!net.IsServer() || _send != null) return;
            foreach (var link in Links.Values.Where(l => l.Capable))
                if (TryStart(link, now)) return;
            if (Player.m_localPlayer) TryStart(Local, now);
        }

        /// <summary>
        /// Asks the delivery queue for the next archive for this link's account. If there is one,
        /// it creates the Upload and starts Prepare on a worker thread. It returns true only when
        /// an upload was created.
        /// </summary>
        private static bool TryStart(Link link, float now)
        {
            // PollAfter is pushed forward before the queue is read, so an empty or failing queue
            // is checked at most every 5 s, or every 60 s after an exception.
            if (now < link.PollAfter || _detachedPreparation?.IsCompleted == false) return false;
            link.PollAfter = now + 5f;
            var steam = Account(link);
            if (steam.Length == 0) return false;
            try
            {
                // The connection object passed here matches what CurrentConnection returns for the
                // same account: the peer for remote players and the ZNet instance for the local
                // player.
                var next = ZoneArchiveDeliveryQueue.Next(steam, link.Peer ?? (object)_world);
                if (next == null) return false;
                var item = next.Value;
                _send = new Upload
                {
                    Destination = link,
                    Steam = steam,
                    Id = item.Id,
                    Deadline = now + TimeoutSeconds,
                    Preparation = Task.Run(() => Prepare(item.Tag, item.Id, item.Files))
                };
                return true;
            }
            catch (Exception e) { link.PollAfter = now + 60f; Warn("Could not open archive delivery queue", e.Message); return false; }
        }

        /// <summary>
        /// Resolves the delivery account for a link. It is empty when this is not the server, the
        /// peer has left, or no id can be resolved. Callers treat empty as "do not send".
        /// </summary>
        private static string Account(Link link)
        {
            if (!_world || !_world.IsServer()) return "";
            if (link.Peer != null)
            {
                if (!_world.GetPeers().Contains(link.Peer)) return "";
                return RemoteAccount(link.Peer);
            }
            if (!Player.m_localPlayer) return "";
            return ZoneSaviorSteamIds.TryGetDeliverySteamId(
                ZonePlayerIdentity.ResolveLocalPlatformId(Player.m_localPlayer.GetPlayerID()),
                out var steam) ? steam : "";
        }

        internal static string RemoteAccount(ZNetPeer peer)
        {
            // Remote accounts resolve only on the Steamworks backend over a ZSteamSocket; any
            // other connection yields an empty string.
            if (!peer.IsReady() || ZNet.m_onlineBackend != OnlineBackendType.Steamworks ||
                !(peer.m_socket is ZSteamSocket)) return "";
            return ZoneSaviorSteamIds.TryGetDeliverySteamId(
                ZonePlayerIdentity.ResolvePeerPlatformId(peer, peer.m_playerID), out var steam)
                ? steam : "";
        }

        /// <summary>
        /// Finds the connection currently holding the given account, checking remote peers first
        /// and then the local player. It returns null when none matches or this is not the server.
        /// </summary>
        internal static object CurrentConnection(string steam)
        {
            var net = ZNet.instance;
            if (!net || !net.IsServer()) return null;
            foreach (var peer in net.GetPeers())
                if (RemoteAccount(peer) == steam) return peer;
            return Player.m_localPlayer != null &&
                   ZoneSaviorSteamIds.TryGetDeliverySteamId(
                       ZonePlayerIdentity.ResolveLocalPlatformId(Player.m_localPlayer.GetPlayerID()),
                       out var local) && local == steam ? net : null;
        }

        /// <summary>
        /// Runs on a worker thread. It checks every bundle's name and size against the limits,
        /// builds and encodes a manifest limited to this archive's files, and orders the bundle
        /// files to match that manifest. Any broken rule throws, which later fails the upload in
        /// PumpSend.
        /// </summary>
        private static Source Prepare(string tag, string id, string[] files)
        {
            // Example: 3 files pass, while 0 or 10001 files throw.
            Require(files.Length != 0 && files.Length < MaxFiles);
            var directory = ZoneBundleStore.GetTagDirectory(tag);
            var checkedFiles = new Dictionary<string, SourceFile>(StringComparer.Ordinal);
            long raw = 0;
            foreach (var name in files)
            {
                Require(ReceivedZoneArchives.IsBundleFileName(name));
                var path = Path.Combine(directory, name);
                var size = new FileInfo(path).Length;
                Require(size > 0 && size <= MaxBundleBytes);
                raw += size;
                // The running total is checked after each file, so oversized sets stop before
                // every file is measured.
                Require(raw <= MaxTransferBytes);
                checkedFiles.Add(name, new SourceFile { Name = name, Path = path, Size = size });
            }
            // The looser 512 MiB cap above covers only the bundles. The check after this also
            // counts the manifest, which may be up to 16 MiB.
            var manifest = ReceivedZoneArchives.CreateProjection(
                ZoneBundleStore.LoadManifest(tag), id, files);
            var bytes = ReceivedZoneArchives.EncodeManifest(manifest);
            var data = new Source
            {
                Manifest = bytes,
                ManifestHash = Digest(bytes),
                Files = new SourceFile[manifest.Bundles.Count + 1],
                Total = raw + bytes.Length
            };
            Require(data.Total <= MaxTransferBytes && bytes.Length != 0 &&
                    bytes.Length <= ReceivedZoneArchives.MaxManifestBytes);
            data.Files[0] = new SourceFile { Name = "manifest.yml", Size = bytes.Length };
            // The indexer throws if the manifest lists a bundle that was not among the checked
            // files.
            for (int i = 0; i < manifest.Bundles.Count; i++)
                data.Files[i + 1] = checkedFiles[manifest.Bundles[i].File];
            return data;
        }

        /// <summary>
        /// Moves one upload forward one step per call. When preparation ends it sends the Offer.
        /// After Accept it sends at most one chunk per call. Each chunk it sends pushes the 180 s
        /// deadline forward again.
        /// </summary>
        private static void PumpSend(Upload send, float now)
        {
            if (now >= send.Deadline) throw new IOException("Archive transfer timed out.");
            if (send.Phase == SendPhase.Preparing && send.Preparation.IsCompleted)
            {
                send.Data = send.Preparation.GetAwaiter().GetResult();
                // The account is checked again because the peer could have changed while the
                // worker was preparing.
                Require(Account(send.Destination) == send.Steam);
                var offer = Packet(Message.Offer, send.Id);
                offer.Write(send.Data.Files.Length);
                offer.Write(send.Data.Total);
                offer.Write(send.Data.ManifestHash);
                send.Phase = SendPhase.Offered;
                Send(send.Destination, offer);
                return;
            }
            // Only one chunk is sent every 40 ms, and none while more than 128 KiB is waiting in
            // the peer's socket queue. That limits how fast the archive is pushed out.
            if (send.Phase != SendPhase.Sending || now < send.SendAfter) return;
            if (send.Destination.Peer?.m_socket.GetSendQueueSize() > 128 * 1024) return;
            send.SendAfter = now + 0.040f;
            var file = send.Data.Files[send.Index];
            if (send.Input == null)
            {
                Require(Account(send.Destination) == send.Steam);
                send.Input = send.Index == 0
                    ? new MemoryStream(send.Data.Manifest, false)
                    : File.OpenRead(file.Path);
                // A bundle whose size changed since Prepare measured it fails the upload rather
                // than sending bytes that do not match the Offer.
                Require(send.Input.Length == file.Size);
                send.Hash = SHA256.Create();
            }
            var offset = send.Input.Position;
            // Example: a 100000-byte file goes out as chunks of 49152, 49152 and 1696 bytes at
            // offsets 0, 49152 and 98304.
            int length = (int)Math.Min(ChunkBytes, file.Size - offset);
            // Write(byte[]) sends the whole array, so a short last chunk needs its own array of
            // exact length.
            var bytes = length == ChunkBytes ? send.Buffer : new byte[length];
            for (int done = 0; done < length;)
            {
                int read = send.Input.Read(bytes, done, length - done);
                if (read == 0) throw new EndOfStreamException();
                done += read;
            }
            var pkg = Packet(Message.Chunk, send.Id);
            pkg.Write(send.Index);
            pkg.Write(offset);
            // Only the first chunk of each file carries its name and size; the receiver reads them
            // only when it has no open output.
            if (offset == 0) { pkg.Write(file.Name); pkg.Write(file.Size); }
            pkg.Write(bytes);
            // The last chunk of a file carries that file's SHA-256 hash. After the final file the
            // upload waits for Installed, Decline or the timeout.
            if (send.Input.Position == file.Size)
            {
                send.Hash.TransformFinalBlock(bytes, 0, bytes.Length);
                pkg.Write(send.Hash.Hash);
                send.Hash.Dispose();
                send.Hash = null;
                send.Input.Dispose();
                send.Input = null;
                if (++send.Index == send.Data.Files.Length)
                    send.Phase = SendPhase.AwaitingInstall;
            }
            else send.Hash.TransformBlock(bytes, 0, bytes.Length, bytes, 0);
            send.Deadline = now + TimeoutSeconds;
            Send(send.Destination, pkg);
        }

        /// <summary>
        /// Routes one packet by opcode. Messages for the sender act on _send, and messages for the
        /// receiver act on _receive. An exception stops the side the message belongs to.
        /// </summary>
        private static void ReceivePacket(Link link, ZPackage packet)
        {
            var isServer = _world && _world.IsServer();
            // No packet may exceed one chunk plus 512 bytes of header, which bounds what a peer
            // can make this side read.
            if (packet.Size() == 0 || packet.Size() > ChunkBytes + 512) return;
            var msg = (Message)packet.ReadByte();
            var sendMessage = msg == Message.Capable || msg == Message.Accept ||
                              msg == Message.Installed || msg == Message.Decline;
            // Remote packets must travel the right way: sender-side messages only to the server,
            // receiver-side ones only from the server peer. The Local link skips this because the
            // host plays both roles.
            if (link.Peer != null && (sendMessage != isServer ||
                !isServer && !ReferenceEquals(link.Peer, _world.GetServerPeer())))
                return;
            try
            {
                if (msg == Message.Probe) { if (packet.Size() == 1) Send(link, Packet(Message.Capable)); return; }
                if (msg == Message.Capable) { if (packet.Size() == 1) link.Capable = true; return; }

                // Control replies carry only the id, so anything over 64 bytes, with trailing
                // data, or from a changed account is ignored.
                if (sendMessage)
                {
                    var send = _send;
                    if (send == null || !ReferenceEquals(send.Destination, link) ||
                        packet.Size() > 64) return;
                    var id = packet.ReadString();
                    if (id != send.Id || packet.GetPos() != packet.Size() ||
                        Account(link) != send.Steam) return;
                    // Installed is also accepted during Offered because the receiver replies
                    // Installed at once when the archive is already present.
                    if (msg == Message.Accept && send.Phase == SendPhase.Offered)
                    { send.Phase = SendPhase.Sending; send.Deadline = Time.realtimeSinceStartup + TimeoutSeconds; }
                    else if (msg == Message.Installed &&
                             (send.Phase == SendPhase.AwaitingInstall || send.Phase == SendPhase.Offered))
                    { ZoneArchiveDeliveryQueue.Ack(send.Steam, send.Id); StopSend(); }
                    else if (msg == Message.Decline) StopSend("Receiver could not install this archive.", true);
                    return;
                }

                var incomingId = packet.ReadString();
                if (!ReceivedZoneArchives.IsRestoreId(incomingId)) return;
                if (msg == Message.Offer)
                {
                    if (_receive != null) return;
                    // A still-running check or install from an earlier transfer makes this side
                    // refuse new offers until it finishes.
                    if (_detachedValidation?.IsCompleted == false)
                    { Send(link, Packet(Message.Decline, incomingId)); return; }
                    var files = packet.ReadInt();
                    var total = packet.ReadLong();
                    var digest = ReadBytes(packet, 32);
                    // At least 2 files (manifest plus one bundle), and at least one byte per file,
                    // so Total must be at least the file count.
                    Require(digest.Length == 32 && files >= 2 && files <= MaxFiles &&
                            total >= files && total <= MaxTransferBytes &&
                            packet.GetPos() == packet.Size());
                    // The property is read here, on the main thread, for its effect before any
                    // worker task uses the received archive folders.
                    _ = ReceivedZoneArchives.ReceivedRoot;
                    _receive = new Download
                    {
                        Id = incomingId,
                        Sender = link,
                        Total = total,
                        FileCount = files,
                        ManifestHash = digest,
                        Deadline = Time.realtimeSinceStartup + TimeoutSeconds,
                        CheckInstalled = Task.Run(() =>
                            ReceivedZoneArchives.IsInstalled(incomingId, digest))
                    };
                    return;
                }

                // Later packets must come from the same sender and name the same id as the active
                // download.
                var incoming = _receive;
                if (incoming == null || !ReferenceEquals(incoming.Sender, link) ||
                    incoming.Id != incomingId)
                    return;
                if (msg == Message.Cancel) { StopReceive(); return; }
                // Chunks are dropped while the staging directory does not exist yet or after the
                // last file has been handed to Publishing.
                if (msg != Message.Chunk || incoming.Stage.Length == 0 ||
                    incoming.Publishing != null) return;
                AcceptChunk(incoming, packet);
            }
            catch (Exception e)
            {
                if (sendMessage) StopSend(e.Message, true);
                else StopReceive(e.Message, true);
            }
        }

        /// <summary>
        /// Writes one chunk. Files must arrive in index order, and each file's chunks must arrive
        /// in order with no gaps or repeats. Each file's hash is checked when it completes. After
        /// the last file, validation and install start on a worker task.
        /// </summary>
        private static void AcceptChunk(Download download, ZPackage packet)
        {
            Require(packet.ReadInt() == download.Index);
            var offset = packet.ReadLong();
            if (download.Output == null)
            {
                var name = packet.ReadString();
                var size = packet.ReadLong();
                // Index 0 must be the manifest, capped at 16 MiB. Later files must be bundle
                // names. No file may claim more bytes than are left of the offered Total.
                Require(offset == 0 &&
                        (download.Index == 0 ? name == "manifest.yml" : ReceivedZoneArchives.IsBundleFileName(name)) &&
                        size > 0 &&
                        size <= (download.Index == 0 ? ReceivedZoneArchives.MaxManifestBytes : MaxBundleBytes) &&
                        size <= download.Total - download.Written);
                download.FileSize = size;
                // CreateNew makes a repeated file name in one archive fail instead of overwriting.
                download.Output = new FileStream(Path.Combine(download.Stage, name),
                    FileMode.CreateNew, FileAccess.Write, FileShare.None);
                download.Hash = SHA256.Create();
            }
            // The offset must equal what has already been written, which rejects duplicate,
            // skipped or reordered chunks.
            Require(offset == download.Output.Position);
            // The chunk length comes from the declared file size, not from the packet. Example:
            // FileSize 100000 at offset 98304 expects exactly 1696 bytes.
            var length = (int)Math.Min(ChunkBytes, download.FileSize - offset);
            var bytes = ReadBytes(packet, length);
            Require(bytes.Length == length && length > 0);
            var final = offset + length == download.FileSize;
            var expected = final ? ReadBytes(packet, 32) : Array.Empty<byte>();
            Require(packet.GetPos() == packet.Size());
            download.Output.Write(bytes, 0, bytes.Length);
            download.Written += bytes.Length;
            if (final)
            {
                download.Hash.TransformFinalBlock(bytes, 0, bytes.Length);
                // The manifest must also match the digest sent in the Offer, which ties the
                // streamed manifest to what the server offered.
                Require(expected.SequenceEqual(download.Hash.Hash) &&
                        (download.Index != 0 ||
                         expected.SequenceEqual(download.ManifestHash)));
                download.Hash.Dispose(); download.Hash = null;
                download.Output.Dispose(); download.Output = null;
                if (++download.Index == download.FileCount)
                {
                    Require(download.Written == download.Total);
                    // Once Publishing is set, Dispose no longer discards the staging directory;
                    // the finally block here always removes it instead. A receipt is queued only
                    // after a successful install.
                    download.Publishing = Task.Run(() =>
                    {
                        try
                        {
                            ReceivedZoneArchives.ValidateAndInstall(download.Id, download.Stage);
                            PendingChatReceipts.Enqueue(download.Id);
                        }
                        finally
                        { ReceivedZoneArchives.DiscardStaging(download.Id, download.Stage); }
                    }); ObserveFailure(download.Publishing);
                }
            }
            else download.Hash.TransformBlock(bytes, 0, bytes.Length, bytes, 0);
            download.Deadline = Time.realtimeSinceStartup + TimeoutSeconds;
        }

        /// <summary>
        /// Checks the receiver's deadline and background tasks every frame. It either finishes
        /// early, sends Accept, or finishes after the install task completes.
        /// </summary>
        private static void PumpReceive(Download d, float now)
        {
            if (now >= d.Deadline) throw new IOException("Incoming archive timed out.");
            var check = d.CheckInstalled;
            if (check?.IsCompleted == true)
            {
                var installed = check.GetAwaiter().GetResult();
                d.CheckInstalled = null;
                // The archive is already present, so no staging is created and the sender is told
                // Installed straight away.
                if (installed) CompleteReceive(d, false);
                else
                {
                    // The staging directory is created before Accept goes out, so the first chunk
                    // always has a place to land.
                    d.Stage = ReceivedZoneArchives.CreateStagingDirectory(d.Id);
                    Send(d.Sender, Packet(Message.Accept, d.Id));
                }
            }
            var validation = d.Publishing;
            if (validation != null && validation.IsCompleted)
            {
                // GetResult rethrows an install failure, which Update turns into StopReceive with
                // a Decline.
                validation.GetAwaiter().GetResult();
                CompleteReceive(d, true);
            }
        }

        /// <summary>
        /// Ends a download and reports success to the sender. The log and console line are written
        /// only when files were actually installed.
        /// </summary>
        private static void CompleteReceive(Download d, bool notify)
        {
            if (notify)
            {
                var message = ZoneSaviorLocalization.Format("zs_archive_received", d.Id);
                ZoneSaviorPlugin.ZoneSaviorLogger.LogInfo(message);
                Console.instance?.AddString(message);
            }
            // _receive is cleared before Installed is sent. On the Local link, Send runs the
            // sender's handler synchronously and may start other work.
            StopReceive();
            Send(d.Sender, Packet(Message.Installed, d.Id));
        }

        /// <summary>
        /// Shows queued install receipts in chat on the main thread; the worker tasks only enqueue
        /// ids. If the chat or its output is not available yet, they stay queued for a later poll.
        /// </summary>
        private static void ShowChatReceipts()
        {
            if (PendingChatReceipts.IsEmpty) return;
            var chat = Chat.instance;
            if (!chat || !((Terminal)chat).m_output) return;
            while (PendingChatReceipts.TryDequeue(out var id))
            {
                var receivedLine = ZoneSaviorLocalization.Format("zs_archive_received", id);
                var path = ZoneSaviorLocalization.Format("zs_archive_saved_in",
                    ReceivedZoneArchives.DirectoryFor(id));
                ((Terminal)chat).AddString("[ZoneSavior] " + receivedLine + "\n" + path);
            }
            // Resets the chat's private hide timer to zero through reflection, and only when that
            // field exists and is a float.
            if (ChatHideTimer?.FieldType == typeof(float)) ChatHideTimer.SetValue(chat, 0f);
        }

        private static ZPackage Packet(Message op, string id = null)
        {
            var p = new ZPackage(); p.Write((byte)op); if (id != null) p.Write(id); return p;
        }

        /// <summary>
        /// Remote links go over the RPC. For the Local link the package is rewound to its start and
        /// handed straight to ReceivePacket, as if it had arrived.
        /// </summary>
        private static void Send(Link link, ZPackage p)
        {
            if (link.Peer != null) link.Peer.m_rpc.Invoke(RpcName, p);
            else { p.SetPos(0); ReceivePacket(link, p); }
        }

        /// <summary>
        /// Reads an int length prefix followed by that many bytes. It rejects negative lengths,
        /// lengths over the caller's limit, and lengths past the end of the packet before anything
        /// is allocated.
        /// </summary>
        private static byte[] ReadBytes(ZPackage p, int max)
        {
            var n = p.ReadInt(); Require(n >= 0 && n <= max && n <= p.Size() - p.GetPos());
            return p.ReadByteArray(n);
        }

        private static byte[] Digest(byte[] bytes) { using (SHA256 s = SHA256.Create()) return s.ComputeHash(bytes); }
        private static void Require(bool ok) { if (!ok) throw new InvalidDataException("Archive delivery data is inconsistent or exceeds its limit."); }
        private static void Warn(string what, string why) { ZoneSaviorPlugin.ZoneSaviorLogger.LogWarning(what + ": " + why); }
        /// <summary>
        /// Reads the exception of a faulted task so that the failure counts as observed.
        /// </summary>
        private static void ObserveFailure(Task pending)
        {
            pending.ContinueWith(t => { _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Ends the upload. A null reason means normal completion and a 2 s retry delay. With a
        /// reason, the delay is 60 s, the failure is logged, and the receiver is sent Cancel. With
        /// defer also set, the archive is deferred in the queue.
        /// </summary>
        private static void StopSend(string reason = null, bool defer = false)
        {
            var send = _send;
            if (send == null) return;
            _send = null;
            send.Dispose();
            // A preparation still running is kept in _detachedPreparation, which stops TryStart
            // until it finishes.
            if (!send.Preparation.IsCompleted) _detachedPreparation = send.Preparation;
            ObserveFailure(send.Preparation);
            send.Destination.PollAfter = Time.realtimeSinceStartup + (reason == null ? 2f : 60f);
            if (reason == null) return;
            Warn("Archive " + send.Id + " delivery postponed", reason);
            if (defer)
            {
                try { ZoneArchiveDeliveryQueue.Defer(send.Steam, send.Id); }
                catch (Exception e) { Warn("Could not defer archive", e.Message); }
            }
            Send(send.Destination, Packet(Message.Cancel, send.Id));
        }

        /// <summary>
        /// Ends the download, logs the reason if given, and optionally sends Decline. Staging
        /// cleanup during Dispose can fail without stopping the rest.
        /// </summary>
        private static void StopReceive(string reason = null, bool decline = false)
        {
            var receive = _receive;
            if (receive == null) return;
            _receive = null;
            // A check or install task still running is kept in _detachedValidation, so new offers
            // are declined while it works on the disk.
            var detached = receive.Publishing ?? receive.CheckInstalled;
            if (detached != null && !detached.IsCompleted) _detachedValidation = detached;
            if (receive.CheckInstalled != null) ObserveFailure(receive.CheckInstalled);
            try { receive.Dispose(); }
            catch (Exception e) { Warn("Could not discard incomplete archive", e.Message); }
            if (reason != null) Warn("Archive " + receive.Id + " receipt interrupted", reason);
            if (decline) Send(receive.Sender, Packet(Message.Decline, receive.Id));
        }

        /// <summary>
        /// Cancels both transfers without reasons, so nothing is deferred, logged or sent to peers.
        /// It then unregisters the RPC from every linked peer and resets the poll times so the next
        /// world starts fresh.
        /// </summary>
        internal static void Shutdown()
        {
            StopSend();
            StopReceive();
            foreach (var link in Links.Values) link.Peer?.m_rpc?.Unregister(RpcName);
            Links.Clear();
            Local.PollAfter = 0f;
            _world = null;
            _nextPoll = 0f;
        }
    }
}
