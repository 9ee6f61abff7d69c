using System;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;

namespace DressmakerCourier
{
    // One shop's relationship with the party, kept off the game's thread.
    internal sealed class Courier
    {
        readonly object gate = new object();
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        Thread thread;
        volatile bool stopping;

        LinkCode link;
        string shopId;
        int dresses;
        Totals party;
        string problem;

        // Work that has to touch the game runs here, called from Update().
        Action pending;
        public Action<string> Log = _ => { };

        // DRESSMAKER_COURIER_RELAY points the courier at another relay server, such as a local stand-in.
        internal static readonly string Server = Environment.GetEnvironmentVariable("DRESSMAKER_COURIER_RELAY") ?? "https://ntfy.sh";

        public Totals Party { get { lock (gate) return party; } }
        public bool Linked { get { lock (gate) return link != null; } }
        public int Dresses { get { lock (gate) return dresses; } }
        public string Problem { get { lock (gate) return problem; } }

        public void Start()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "DressmakerCourier.Relay" };
            thread.Start();
        }

        public void Stop() { stopping = true; wake.Set(); }

        // The game calls this every tick with its current link, shop and count.
        public void Use(LinkCode next, string shop, int finished)
        {
            lock (gate)
            {
                // Changing the link or the shop drops the known party totals, so the totals of one
                // link are never shown or credited under another.
                bool changed = link == null != (next == null)
                    || (link != null && link.Id != next.Id)
                    || shop != shopId;
                if (changed) party = null;
                // A change or a new dress count wakes the relay thread at once instead of waiting
                // up to three seconds.
                bool report = changed || finished != dresses;
                link = next; shopId = shop; dresses = finished;
                if (report) wake.Set();
            }
        }

        public void Probe(LinkCode code, Action<Totals, string> done)
        {
            // A second probe before the thread picks up the first replaces it, and the first
            // callback is never called.
            lock (gate) { probe = code; probeDone = done; }
            wake.Set();
        }
        LinkCode probe;
        Action<Totals, string> probeDone;

        public void RunPending()
        {
            Action work;
            lock (gate) { work = pending; pending = null; }
            if (work != null) work();
        }

        void Loop()
        {
            Relay relay = null;
            string linkId = null;
            int lastSent = -1;
            string lastShop = null;
            DateTime next = DateTime.MinValue;
            DateTime republish = DateTime.MinValue;

            while (!stopping)
            {
                LinkCode current;
                string shop;
                int done;
                LinkCode checking;
                Action<Totals, string> checkDone;
                lock (gate)
                {
                    current = link; shop = shopId; done = dresses;
                    checking = probe; checkDone = probeDone; probe = null; probeDone = null;
                }
                if (checking != null)
                {
                    Totals found = null; string error = null;
                    try { found = Latest(new Relay(Server, checking.Topic), checking, null); }
                    catch (Exception e) { error = e.Message; }
                    lock (gate)
                    {
                        var previous = pending;
                        // Any callback still waiting is chained in front of this one, so RunPending
                        // runs both on the game thread instead of losing one.
                        pending = () => { if (previous != null) previous(); checkDone(found, error); };
                    }
                }

                // With no link the thread polls every second for a new one and drops the relay, so
                // the next link gets a fresh channel.
                if (current == null) { relay = null; linkId = null; wake.WaitOne(1000); continue; }
                // A new link resets the send state so the dress count is reported again on the new
                // channel.
                if (linkId != current.Id) { relay = new Relay(Server, current.Topic); linkId = current.Id; lastSent = -1; next = DateTime.MinValue; }

                try
                {
                    if (DateTime.UtcNow >= next)
                    {
                        next = DateTime.UtcNow.AddSeconds(15);
                        // Party is merged in as known, so totals only ever rise and a stale or
                        // missing message cannot lower credited gold.
                        Totals seen = Latest(relay, current, Party);
                        // The result is kept only if the link and the shop are still the ones
                        // polled; a link or shop swapped mid-poll would otherwise get the old totals.
                        lock (gate) { if (link != null && link.Id == current.Id && shopId == shop) party = seen; problem = null; }
                    }
                    // The report is resent at least every five minutes even without change, so a
                    // party that polls later still sees the shop.
                    if (shop != null && (done != lastSent || shop != lastShop || DateTime.UtcNow >= republish))
                    {
                        var report = new Totals { From = Totals.Shop, ShopId = shop, Dresses = done, At = Unix(DateTime.UtcNow) };
                        relay.Publish(current.Seal(Json.Encode(report)));
                        if (done != lastSent) Log("Courier: told the party this shop has finished " + done + " dress(es).");
                        lastSent = done; lastShop = shop;
                        republish = DateTime.UtcNow.AddMinutes(5);
                    }
                }
                catch (WebException error)
                {
                    lock (gate) problem = "The relay is not reachable right now (" + error.Message + ").";
                    Log("Courier: relay error: " + error.Message);
                    // After an error the relay is left alone for 30 seconds rather than the usual
                    // 15.
                    next = DateTime.UtcNow.AddSeconds(30);
                }
                catch (Exception error)
                {
                    lock (gate) problem = error.Message;
                    Log("Courier: " + error);
                    next = DateTime.UtcNow.AddSeconds(30);
                }
                wake.WaitOne(3000);
            }
        }

        // The highest party totals readable in the channel, merged with what
        // was already known.
        static Totals Latest(Relay relay, LinkCode link, Totals known)
        {
            Totals best = known;
            foreach (var message in relay.Poll())
            {
                byte[] plain = link.Open(message.Text);
                if (plain == null) continue;
                Totals candidate;
                try { candidate = Json.Decode<Totals>(plain); } catch (SerializationException) { continue; }
                // Shop echoes and negative gold are skipped; each field takes the highest value
                // seen, so the fields may come from different messages.
                if (candidate.From != Totals.Party || candidate.Gold < 0) continue;
                best = best == null ? candidate : new Totals
                {
                    From = Totals.Party,
                    Gold = Math.Max(best.Gold, candidate.Gold),
                    Robes = Math.Max(best.Robes, candidate.Robes),
                    At = Math.Max(best.At, candidate.At),
                };
            }
            return best;
        }

        static long Unix(DateTime utc)
        {
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
