using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Xml;

namespace DressmakerCoop
{
    public sealed class SessionHost : IDisposable
    {
        /// <summary>
        /// Counts TCP connections rather than seated players, so a dead link still holding its slot
        /// blocks a new arrival until it is removed.
        /// </summary>
        const int MaximumGuests = 4;

        readonly Room room;
        readonly TcpListener listener;
        readonly string key;
        readonly string build;
        readonly string hostCredential;
        // Checkpoint flush: at most one pending-state file write per second,
        // independent of how frequently the host's players change state.
        readonly System.Threading.Timer flusher;
        /// <summary>
        /// Read and set under the connections lock in Accept and Dispose, so no client is added
        /// after Dispose has closed the set.
        /// </summary>
        volatile bool disposed;
        // The address a guest last connected from.
        public volatile string LastGuestAddress;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        // The accepted connections, so Dispose can close them. Without this a
        // guest stays blocked in Receive even after the host has stopped the
        // listener, and its thread goes on serving.
        readonly HashSet<TcpClient> connections = new HashSet<TcpClient>();
        // Links that survived a guest's TCP death, keyed by a credential the
        // guest sent. A guest that dropped reconnects and names one of these,
        // and its old link is released before it joins again.
        readonly Dictionary<string, Resumable> resumable = new Dictionary<string, Resumable>();

        class Resumable
        {
            public TcpClient Client;
            public string Player;
        }

        public Action<Exception> Faults { set { room.Faults = value; } }

        public bool CanReplace() { return room.CanReplace(); }
        public string Replace(Snapshot restore) { return room.Replace(restore); }

        // Writes one more checkpoint immediately, for a host that is about to
        // stop deliberately and would rather not wait out the timer.
        public void FlushCheckpoint() { room.FlushNow(); }

        // One second of lag against one second of connection is invisible; the
        // saving is a timer per second versus a file write per change.
        public const int CheckpointFlushMilliseconds = 1000;

        // hostCredential null keeps the fixed seat to whoever happens to be
        // host. A host that passes its credential has the seat follow the
        // principal instead of the announcement.
        public SessionHost(IPAddress address, int port, string key, string build, bool dressesOnly = false, string hostCredential = null, Snapshot restore = null, Action<Snapshot> persist = null)
        {
            room = new Room(dressesOnly, restore, persist);
            this.hostCredential = hostCredential;
            // A weak key lets any local process join; a mismatched build lets
            // peers pass each other an identifier whose meaning has changed.
            if (string.IsNullOrEmpty(key) || key.Length < 16) throw new ArgumentException("Use a session key of at least 16 characters");
            if (string.IsNullOrEmpty(build)) throw new ArgumentException("Build fingerprint is required");
            this.key = key;
            this.build = build;
            listener = new TcpListener(address, port);
            listener.Start();
            new System.Threading.Thread(Accept) { IsBackground = true }.Start();
            if (persist != null)
                flusher = new System.Threading.Timer(_ => Flush(), null, CheckpointFlushMilliseconds, CheckpointFlushMilliseconds);
        }

        void Flush()
        {
            try { room.Flush(); }
            catch (Exception) { }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (connections)
                    {
                        // Over-capacity or post-dispose connections are closed before any
                        // handshake, and the loop carries on accepting.
                        if (disposed || connections.Count >= MaximumGuests) { client.Close(); continue; }
                        connections.Add(client);
                    }
                    new System.Threading.Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        void Serve(TcpClient client)
        {
            string player = null;
            string resumeKey = null;
            var delivery = new Delivery();
            try
            {
                client.NoDelay = true;
                // The short timeout covers the handshake and hello, and is relaxed once the guest
                // is seated.
                client.ReceiveTimeout = 5000;
                client.SendTimeout = 5000;
                var secure = SecureChannel.Server(client.GetStream(), key);
                var hello = secure.Read<Message>();
                // Checks run in this order, so a null hello reports protocol_mismatch and never
                // reaches the hello.Kind test.
                var failure = hello == null || hello.Protocol != 1
                    ? "protocol_mismatch"
                    : hello.Kind != "hello" ? "hello_required"
                    : hello.Build != build ? "build_mismatch"
                    : null;

                // A guest whose TCP connection died comes back here with the
                // credential it was given. Looking it up *before* Join is the
                // whole difference between the host seeing its player drop and
                // then a stranger arrive, and it having merely stepped away.
                // A failed handshake is not allowed to take a link over, or any
                // process that can reach the port could evict a real player.
                if (failure == null && !string.IsNullOrEmpty(hello.Resume) && hello.Resume.Length <= 64)
                {
                    resumeKey = hello.Resume;
                    Resumable previous;
                    lock (connections)
                    {
                        resumable.TryGetValue(resumeKey, out previous);
                        if (previous != null) resumable.Remove(resumeKey);
                    }
                    // The dead link may still be sitting in its blocked Receive,
                    // so release its seat now rather than waiting for the read
                    // to fail - otherwise the guest is told the host is full.
                    if (previous != null) { room.Leave(previous.Player); previous.Client.Close(); }
                }
                // A resumed seat goes through the same Join as a new one.
                var reply = failure == null ? room.Join(hello.Name, hostCredential != null && hello.HostCredential == hostCredential, delivery) : new Reply { Error = failure };
                player = reply.Player;
                // Only a successful join becomes resumable, so a rejected hello never replaces
                // another link's entry.
                if (reply.Ok && resumeKey != null) lock (connections) resumable[resumeKey] = new Resumable { Client = client, Player = player };

                // Recorded before the reply is written. Only a guest is an
                // address worth keeping - the host's own link never overwrites it.
                if (reply.Ok && (hostCredential == null || hello.HostCredential != hostCredential))
                {
                    var remote = client.Client.RemoteEndPoint as IPEndPoint;
                    if (remote != null) LastGuestAddress = remote.Address.ToString();
                }
                secure.Write(reply);
                // A failing hello still gets its error reply before the connection closes.
                if (!reply.Ok) return;
                client.ReceiveTimeout = 10000;
                while (true)
                {
                    var command = secure.Read<Message>();
                    // Strictly one reply per command, in order, which SendBatch relies on when it
                    // matches replies to commands by index.
                    secure.Write(room.Apply(player, command, delivery));
                }
            }
            catch (InvalidDataException) { }
            catch (CryptographicException) { }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (System.Runtime.Serialization.SerializationException) { }
            catch (XmlException) { }
            finally
            {
                // Runs after any exit, including a takeover where the resumed link already called
                // Leave for this player.
                if (player != null) room.Leave(player);
                lock (connections)
                {
                    connections.Remove(client);
                    // Only forget a resumable link that is still this one. A
                    // reconnection that succeeded has already replaced it.
                    Resumable link;
                    if (resumeKey != null && resumable.TryGetValue(resumeKey, out link) && object.ReferenceEquals(link.Client, client)) resumable.Remove(resumeKey);
                }
                client.Close();
            }
        }

        public void Dispose()
        {
            lock (connections)
            {
                // Makes Dispose idempotent. The flush below also runs only once.
                if (disposed) return;
                disposed = true;
                listener.Stop();
                foreach (var client in connections) client.Close();
            }
            // Once, synchronously, now the guests have been told to go away -
            // the deliberate-stop case this exists for, and the most important
            // checkpoint to write because it is the one about to be lost.
            if (flusher != null) { flusher.Dispose(); Flush(); }
        }
    }

    public sealed class SessionClient : IDisposable
    {
        readonly TcpClient client;
        SecureChannel channel;
        /// <summary>
        /// Numbers only state-changing commands, starting at 1. It is read and advanced only under
        /// lock(client).
        /// </summary>
        long sequence;
        Snapshot known;
        public Reply Welcome { get; private set; }

        public SessionClient(string host, int port, string key, string build, string name, string hostCredential = null, string resume = null)
        {
            client = new TcpClient();
            try
            {
                var connecting = client.BeginConnect(host, port, null, null);
                // A connect that completed at once may hand out a wait handle shared by every
                // completed call, which must not be disposed.
                if (!connecting.CompletedSynchronously)
                    using (connecting.AsyncWaitHandle)
                        if (!connecting.AsyncWaitHandle.WaitOne(5000)) throw new IOException("Connection timed out");
                client.EndConnect(connecting);
                client.NoDelay = true;
                client.ReceiveTimeout = client.SendTimeout = 5000;
                channel = SecureChannel.Client(client.GetStream(), key);
                Welcome = Exchange(new Message { Kind = "hello", Build = build, Name = name, HostCredential = hostCredential, Resume = resume });
                if (!Welcome.Ok) throw new InvalidOperationException(Welcome.Error);
            }
            catch { client.Close(); throw; }
        }

        // Snapshot and presence requests are not numbered; every other
        // command takes the next sequence number.
        public Reply Send(Message command)
        {
            lock (client)
            {
                // The number is assigned under the lock, so concurrent callers reach the wire in
                // the same order as their sequence numbers.
                if (command.Kind != "snapshot" && command.Kind != "presence") command.Sequence = ++sequence;
                return Exchange(command);
            }
        }

        // Every command is written before any reply is read, so a group costs
        // one crossing instead of one per command.
        public Reply[] SendBatch(IList<Message> commands)
        {
            lock (client)
            {
                foreach (var command in commands)
                    if (command.Kind != "snapshot" && command.Kind != "presence") command.Sequence = ++sequence;
                var replies = new Reply[commands.Count];
                try
                {
                    // Writing on another thread is not optional. TCP blocks a
                    // sender once its buffer is full, and if both sides only
                    // write, neither reads and the two wedge. Reply reads stay
                    // here, in frame order.
                    var writer = System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            foreach (var command in commands) channel.Write(command);
                        }
                        catch { client.Close(); throw; }   // release the reader too
                    });
                    for (var i = 0; i < replies.Length; i++)
                    {
                        replies[i] = channel.Read<Reply>();
                        // Restored in arrival order, so each partial state is filled from the one
                        // just before it.
                        Restore(replies[i]);
                    }
                    // Rethrows a write failure that happened after all the replies had already
                    // arrived.
                    writer.Wait();
                    return replies;
                }
                catch { client.Close(); throw; }
            }
        }

        Reply Exchange(Message command)
        {
            try
            {
                channel.Write(command);
                var reply = channel.Read<Reply>();
                Restore(reply);
                return reply;
            }
            catch { client.Close(); throw; }
        }

        // A state may arrive in parts: members the reply marks as the same
        // are taken from the last complete state this client knows.
        void Restore(Reply reply)
        {
            var snapshot = reply.State;
            if (snapshot == null) return;
            // A partial campaign needs a known campaign to fill its omitted
            // members from.
            var remotePartial = !reply.SameCampaign && snapshot.Campaign != null &&
                (reply.SameCatalog || reply.SameProgress || reply.SameJournal);
            // A partial state with no baseline throws rather than leaving members null. This
            // happens, for example, when the first reply after connecting is marked SameGarments.
            if (((reply.SameGarments || reply.SameCampaign) && known == null) ||
                (remotePartial && (known == null || known.Campaign == null)))
                throw new InvalidDataException("Partial session state arrived without a baseline");
            if (reply.SameGarments) snapshot.Garments = known.Garments;
            if (reply.SameCampaign) snapshot.Campaign = known.Campaign;
            else if (snapshot.Campaign != null)
            {
                if (reply.SameCatalog) snapshot.Campaign.Catalog = known.Campaign.Catalog;
                if (reply.SameProgress) snapshot.Campaign.Progress = known.Campaign.Progress;
                if (reply.SameJournal) snapshot.Campaign.Seen = known.Campaign.Seen;
            }
            // The merged state becomes the baseline even when it was itself partial.
            known = snapshot;
        }

        public void Dispose() { client.Close(); }
    }
}
