// Stand-in for the broker's FIX 4.4 price server: a QuickFIX/n acceptor that checks each session's
// logon against server.cfg, lists its instruments and sends snapshots of their moving prices to the
// sessions that subscribed to them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using QuickFix;
using QuickFix.Fields;
using QuickFix.Logger;
using QuickFix.Store;

namespace FixServer
{
    /// <summary>
    /// A timer started in Main calls Tick every 500 milliseconds. Tick moves all four instruments
    /// and, while holding the lock on the subscriptions map, collects one snapshot for each session
    /// that subscribes to each symbol. It sends those snapshots only after the lock is released.
    /// The acceptor's session threads change the same map: MarketDataRequest adds or removes
    /// symbols, and logout drops a session's whole set. Every access to the map, from those threads
    /// and from the timer, takes that lock. A Logon is accepted only if it carries the username and
    /// password of its session's settings.
    /// </summary>
    public class Instrument
    {
        public string Symbol;
        public int Decimals;
        public string RollB;
        public string RollS;
        public string MaxQty;
        public decimal Bid;
        public decimal Ask;
        public decimal High;
        public decimal Low;

        public Instrument(string symbol, decimal bid, string rollB, string rollS, string maxQty)
        {
            this.Symbol = symbol;
            // The price is written with as many decimals as the instrument's first bid has.
            this.Decimals = bid.Scale;
            this.RollB = rollB;
            this.RollS = rollS;
            this.MaxQty = maxQty;
            this.Bid = this.Ask = this.High = this.Low = bid;
        }

        // One step of a random walk in the instrument's smallest price unit; the ask stays above
        // the bid, high and low keep the extremes of the bid.
        public void Move(Random random)
        {
            decimal tick = new decimal(1, 0, 0, false, (byte)this.Decimals);
            this.Bid += random.Next(-3, 4) * tick;
            this.Ask = this.Bid + random.Next(1, 20) * tick;
            this.High = Math.Max(this.High, this.Bid);
            this.Low = Math.Min(this.Low, this.Bid);
        }

        public QuickFix.FIX44.MarketDataSnapshotFullRefresh Snapshot()
        {
            var snapshot = new QuickFix.FIX44.MarketDataSnapshotFullRefresh();
            snapshot.Set(new Symbol(this.Symbol));
            snapshot.SetField(new StringField(9080, "1"));
            this.AddEntry(snapshot, MDEntryType.BID, this.Bid);
            this.AddEntry(snapshot, MDEntryType.OFFER, this.Ask);
            this.AddEntry(snapshot, MDEntryType.TRADING_SESSION_HIGH_PRICE, this.High);
            this.AddEntry(snapshot, MDEntryType.TRADING_SESSION_LOW_PRICE, this.Low);
            return snapshot;
        }

        private void AddEntry(QuickFix.FIX44.MarketDataSnapshotFullRefresh snapshot, char type, decimal price)
        {
            var entry = new QuickFix.FIX44.MarketDataSnapshotFullRefresh.NoMDEntriesGroup();
            entry.Set(new MDEntryType(type));
            entry.SetField(new StringField(Tags.MDEntryPx, price.ToString("F" + this.Decimals, CultureInfo.InvariantCulture)));
            snapshot.AddGroup(entry);
        }
    }

    public class PriceServer : MessageCracker, IApplication
    {
        private readonly SessionSettings settings;
        private readonly Random random = new Random();
        private readonly Dictionary<SessionID, HashSet<string>> subscriptions = new Dictionary<SessionID, HashSet<string>>();
        private readonly List<Instrument> instruments = new List<Instrument>
        {
            new Instrument("EUR/USD", 1.08520m, "-0.52", "0.11", "50000000"),
            new Instrument("GBP/USD", 1.27110m, "-0.31", "0.05", "50000000"),
            new Instrument("USD/JPY", 151.234m, "0.98", "-1.87", "30000000"),
            new Instrument("EUR/JPY", 163.512m, "0.42", "-1.20", "30000000"),
        };

        public PriceServer(SessionSettings settings)
        {
            this.settings = settings;
        }

        public void OnCreate(SessionID sessionID) { }
        public void OnLogon(SessionID sessionID) { }
        public void ToAdmin(Message message, SessionID sessionID) { }
        public void ToApp(Message message, SessionID sessionID) { }

        public void OnLogout(SessionID sessionID)
        {
            lock (this.subscriptions)
            {
                this.subscriptions.Remove(sessionID);
            }
        }

        public void FromAdmin(Message message, SessionID sessionID)
        {
            // A Logon must carry the username and password of this session's settings; RejectLogon
            // answers with a Logout whose text says why.
            if (message.Header.GetString(Tags.MsgType) == MsgType.LOGON)
            {
                SettingsDictionary account = this.settings.Get(sessionID);
                if (!message.IsSetField(Tags.Username) || message.GetString(Tags.Username) != account.GetString("username")
                    || !message.IsSetField(Tags.Password) || message.GetString(Tags.Password) != account.GetString("password"))
                    throw new RejectLogon("wrong username or password");
            }
        }

        public void FromApp(Message message, SessionID sessionID)
        {
            this.Crack(message, sessionID);
        }

        public void OnMessage(QuickFix.FIX44.TradingSessionStatusRequest request, SessionID sessionID)
        {
            var status = new QuickFix.FIX44.TradingSessionStatus();
            status.Set(new TradSesReqID(request.GetString(Tags.TradSesReqID)));
            status.Set(new TradingSessionID(request.GetString(Tags.TradingSessionID)));
            status.Set(new TradSesStatus(TradSesStatus.OPEN));
            foreach (Instrument instrument in this.instruments)
            {
                var entry = new Group(Tags.NoRelatedSym, Tags.Symbol);
                entry.SetField(new Symbol(instrument.Symbol));
                entry.SetField(new StringField(9003, instrument.RollB));
                entry.SetField(new StringField(9004, instrument.RollS));
                entry.SetField(new StringField(9094, instrument.MaxQty));
                status.AddGroup(entry);
            }
            Session.SendToTarget(status, sessionID);
        }

        public void OnMessage(QuickFix.FIX44.MarketDataRequest request, SessionID sessionID)
        {
            // Subscribes the request's symbols for this session or unsubscribes them.
            char type = request.GetChar(Tags.SubscriptionRequestType);
            var entry = new QuickFix.FIX44.MarketDataRequest.NoRelatedSymGroup();
            lock (this.subscriptions)
            {
                if (!this.subscriptions.TryGetValue(sessionID, out HashSet<string> symbols))
                    this.subscriptions[sessionID] = symbols = new HashSet<string>();
                for (int i = 1; i <= request.GetInt(Tags.NoRelatedSym); i++)
                {
                    request.GetGroup(i, entry);
                    if (type == SubscriptionRequestType.SNAPSHOT_PLUS_UPDATES)
                        symbols.Add(entry.GetString(Tags.Symbol));
                    else if (type == SubscriptionRequestType.DISABLE_PREVIOUS_SNAPSHOT_PLUS_UPDATE_REQUEST)
                        symbols.Remove(entry.GetString(Tags.Symbol));
                }
            }
        }

        // Moves every price one step, then sends each session a snapshot of every instrument it
        // subscribed to.
        public void Tick(object state)
        {
            var snapshots = new List<KeyValuePair<SessionID, Message>>();
            lock (this.subscriptions)
            {
                foreach (Instrument instrument in this.instruments)
                {
                    instrument.Move(this.random);
                    foreach (KeyValuePair<SessionID, HashSet<string>> subscription in this.subscriptions)
                    {
                        if (subscription.Value.Contains(instrument.Symbol))
                            snapshots.Add(new KeyValuePair<SessionID, Message>(subscription.Key, instrument.Snapshot()));
                    }
                }
            }
            foreach (KeyValuePair<SessionID, Message> snapshot in snapshots)
                Session.SendToTarget(snapshot.Value, snapshot.Key);
        }

        public static void Main()
        {
            SessionSettings settings = new SessionSettings("server.cfg");
            PriceServer server = new PriceServer(settings);
            ThreadedSocketAcceptor acceptor = new ThreadedSocketAcceptor(server, new MemoryStoreFactory(), settings, new ScreenLogFactory(settings), null);
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };

            acceptor.Start();
            using (Timer timer = new Timer(server.Tick, null, 500, 500))
            {
                Console.WriteLine("Price server started as server.cfg says; Ctrl+C stops it.");
                stop.WaitOne();
            }
            acceptor.Stop();
        }
    }
}
