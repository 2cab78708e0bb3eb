/*
 * Runs a FIX 4.4 client through QuickFIX/n: it starts a socket initiator from a session settings
 * file and passes every incoming and outgoing message through the IApplication callbacks, copying
 * most of them into the main window's log. Sessions whose ID contains the market-data prefix are
 * kept apart from the order session. After the first logon it asks for a trading session status
 * snapshot on the market-data session, and the reply rebuilds the main window's symbol table. The
 * subscribe methods then request market data for those symbols. Each snapshot updates its symbol's
 * row and, at a set interval, logs the latency between the message's SendingTime and the local UTC
 * clock.
 */
using QuickFix.Fields;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows;
using QuickFix;
using QuickFix.Store;
using QuickFix.Logger;
using System.IO;

namespace FixLatencyTest
{
   
    public class FixApp : MessageCracker, IApplication
    {
        public int userLogin = 0;
        public long requestID = 0;
        public string tradeSession = "";
        /// <summary>
        /// A session ID containing this text is the market-data session; any other session ID is
        /// treated as the order session.
        /// </summary>
        public string mdSession = "MD_";
        /// <summary>
        /// Holds the text of every Logout that is sent, and of each Logout received while
        /// loginStart is not 1; it is emptied on the first logon.
        /// </summary>
        public ConcurrentQueue<string> logoutMsg = new ConcurrentQueue<string>();
        /// <summary>
        /// While this is 0, the next OnLogon requests trading status. It is raised by that logon
        /// and by each status reply, and an incoming Logout resets it to 0.
        /// </summary>
        private int tradingStatusCount = 0;
        /// <summary>
        /// Session state for the two sessions: 1 after logon1 starts the initiator, 0 after
        /// logout1, and -1 when a Logout arrives while loginStart is 1.
        /// </summary>
        public int sessionStatus1 = 0;
        public int sessionStatus2 = 0;

        private SessionID sessionID_ord;
        private SessionID sessionID_md;

        private SessionSettings settings;
        private IMessageStoreFactory storeFactory;
        private IMessageFactory messageFactory;
        private FileLogFactory logFactory;
        
        private QuickFix.Transport.SocketInitiator initiator;
        /// <summary>
        /// Reused buffer that each GetGroup call in the trading status handler overwrites with one
        /// symbol entry.
        /// </summary>
        private QuickFix.FIX44.SecurityList.NoRelatedSymGroup symbolsGroup = new QuickFix.FIX44.SecurityList.NoRelatedSymGroup();

        public static FixApp qfApp;
        public bool displayLog = false;

        private string username = "";
        private string password = "";

        /// <summary>
        /// Set to 1 by logon1, by a received Logon and by OnLogon, and cleared by logout1. It
        /// decides whether an incoming Logout is shown in a message box or only queued.
        /// </summary>
        public int loginStart = 0;
        
        /// <summary>
        /// Time of the last latency sample. Starting 100 seconds in the past lets the first
        /// snapshot take a sample at once when the interval is 100 seconds or less.
        /// </summary>
        public DateTime last_price_time = DateTime.UtcNow.AddSeconds(-100);
        private TimeSpan timeSinceLastPrice;
        private long receivedMs;
        private long sentMs;

        public delegate void MessageRecieved(QuickFix.Message message);

        public FixApp()
        {
        }

        /// <summary>
        /// Records which session is the market-data one and which is the order one, so later
        /// requests can be sent to the right session.
        /// </summary>
        public void OnCreate(SessionID sessionID)
        {
            if (sessionID.ToString().Contains(mdSession))
            {
                sessionID_md = sessionID;
            }
            else
            {
                sessionID_ord = sessionID;
            }
            userLogin = 0;
        }

        public void FromAdmin(Message message, SessionID sessionID)
        {
            string sender = "";
            string msgType = message.Header.GetString(Tags.MsgType);

            try
            {
                sender = sessionID.SenderCompID.ToString();
                // Crack dispatches to the matching OnMessage overload. A message type with no
                // overload, or a failing handler, raises an exception that is logged together with
                // the message, and processing then continues.
                Crack(message, sessionID);
            }
            catch (Exception ex)
            {
                MainWindow.AppWindow.addMsgToLog("FromAdmin: " + ex.ToString() + ", \n" + message, true);
            }

            // 2 for the market-data session and 1 for the order session; this picks which status
            // line setStatusLine updates.
            int session=sessionID.ToString().Contains(mdSession) ? 2 : 1;

            //logout message
            if (msgType == MsgType.LOGOUT)
            {
                // With loginStart at 1, a Logout is taken as the server ending or refusing the
                // login: its Text is shown with the username and both session states become -1.
                // Once logout1 has cleared loginStart, a Logout only goes to the queue.
                if (this.loginStart == 1)
                {
                    // Text (58) is optional in a Logout, so a missing one shows as empty.
                    string text = message.IsSetField(Tags.Text) ? message.GetString(Tags.Text) : "";
                    System.Windows.MessageBox.Show(text + ", username=" + username, "Logon");
                    sessionStatus1 = -1;
                    sessionStatus2 = -1;
                    return;
                }
                else
                    logoutMsg.Enqueue(message.ToString());
                return;
            }

            // skip when HeartBeat
            if (msgType == MsgType.HEARTBEAT || msgType == MsgType.TRADING_SESSION_STATUS)
                return;

            MainWindow.AppWindow.addMsgToLog(message.ToString());

            MainWindow.AppWindow.setStatusLine(sender, session);

            // A received Logon marks the login as started, so later Logouts raise a message box.
            if (msgType == MsgType.LOGON)
                this.loginStart = 1;

        }

        public void FromApp(Message message, SessionID sessionID)
        {
            string msgType = message.Header.GetString(Tags.MsgType);

            try
            {
                Crack(message, sessionID);
            }
            catch (Exception ex)
            {
                MainWindow.AppWindow.addMsgToLog("FromApp: " + ex.ToString() + ", \n" + message, true);
            }

            //skip when HeartBeat
            if (msgType == MsgType.HEARTBEAT || msgType == MsgType.TRADING_SESSION_STATUS || msgType == MsgType.MARKET_DATA_SNAPSHOT_FULL_REFRESH)
                return;

            // Any incoming application message not filtered out above is logged after it has been
            // dispatched.
            MainWindow.AppWindow.addMsgToLog(message.ToString());

        }

        public void ToApp(Message message, SessionID sessionID)
        {
            // Market data requests from the subscribe methods are left out of the log; every other
            // outgoing application message is logged.
            if (message.Header.GetString(Tags.MsgType) != MsgType.MARKET_DATA_REQUEST)
            {
                MainWindow.AppWindow.addMsgToLog(message.ToString());
            }
        }

        public void ToAdmin(Message message, SessionID sessionID)
        {
            string msgType = message.Header.GetString(Tags.MsgType);

            //// add username and password to Logon message
            if (msgType == MsgType.LOGON)
            {
                // The credentials come from the username and password keys of this session's
                // settings and are added to every outgoing Logon.
                username = settings.Get(sessionID).GetString("username");
                password = settings.Get(sessionID).GetString("password");
                message.SetField(new Username(username));
                message.SetField(new Password(password));
            }

            ////only logout request, put to fixmsgs
            if (msgType == MsgType.LOGOUT)
            {
                // Outgoing Logouts are queued instead of logged.
                logoutMsg.Enqueue(message.ToString());
                return;
            }

            // skip when HeartBeat
            if (msgType == MsgType.HEARTBEAT)
                return;

            // The Logon is logged with the Password field (554) masked. The replacement matches
            // only when the field sits between two SOH delimiters.
            if (msgType == MsgType.LOGON)
                MainWindow.AppWindow.addMsgToLog(message.ToString().Replace("\u0001554=" + password + "\u0001", "\u0001554=****\u0001"));
            else
                MainWindow.AppWindow.addMsgToLog(message.ToString());

        }

        public void OnLogon(SessionID sessionID)
        {
            try
            {
                // Both sessions call OnLogon, but only the first logon after start, or after an
                // incoming Logout, passes this check, so trading status is requested once.
                if (this.tradingStatusCount == 0)
                {
                    this.loginStart = 1;
                    this.tradingStatusCount++;
                    // after logged on when the queue has data, clear it.
                    this.logoutMsg.Clear();
                    // The request always goes out on the market-data session, whichever session
                    // logged on first.
                    this.GetTradingStatus();
                }

            }
            catch (Exception ex)
            {
                MainWindow.AppWindow.addMsgToLog(DateTime.Now.ToString() + ", OnLogon: " + ex.ToString());
            }
        }

        public void OnLogout(SessionID sessionID)
        {
        }

        public void OnMessage(QuickFix.FIX44.BusinessMessageReject msg, SessionID s)
        {
        }

        public void OnMessage(QuickFix.FIX44.OrderCancelReject msg, SessionID s)
        {
        }

        public void OnMessage(QuickFix.FIX44.Heartbeat msg, SessionID s)
        {
        }

        public void OnMessage(QuickFix.FIX44.ExecutionReport msg, SessionID s)
        {
        }

        public void OnMessage(QuickFix.FIX44.News msg, SessionID s)
        {
        }

        public void OnMessage(QuickFix.FIX44.MarketDataRequest msg, SessionID s)
        {
        }

        public void OnMessage(QuickFix.FIX44.Logon msg, SessionID s)
        {
            int session=s.ToString().Contains(mdSession) ? 2 : 1;
            MainWindow.AppWindow.setStatusLine(s.ToString(),session);
        }

        public void OnMessage(QuickFix.FIX44.Logout msg, SessionID s)
        {
            // Lets the next OnLogon request trading status again.
            tradingStatusCount = 0;
        }

        /// <summary>
        /// Returns the current local time in ticks plus a counter, as a decimal string, so two
        /// calls in the same tick still differ; ticks T with counter 5 give the text of T+5. The
        /// counter restarts at 1 before it reaches long.MaxValue.
        /// </summary>
        public string nextID()
        {
            this.requestID++;
            if (this.requestID > 9223372036854775805)
            {
                this.requestID = 1;
            }

            return Convert.ToString(DateTime.Now.Ticks + this.requestID);
        }

        public void logon1(string cfgFile)
        {
            if (cfgFile.Length == 0)
                return;

            if (!File.Exists(cfgFile))
            {
                MainWindow.AppWindow.setStatusLine("file not found " + cfgFile,3);
                return;
            }

            // loginStart is set before the initiator starts, so a Logout that refuses the logon is
            // shown in a message box.
            this.loginStart = 1;
            this.settings = new SessionSettings(cfgFile);
            // The initiator reaches this instance through the static qfApp field.
            FixApp.qfApp = this;
            this.storeFactory = new FileStoreFactory(this.settings);
            this.messageFactory = new DefaultMessageFactory(QuickFix.FixValues.ApplVerID.FIX50SP2);

            if (MainWindow.AppWindow.saveFixLogs)
                this.logFactory = new FileLogFactory(this.settings);
            else
                this.logFactory = null;

            this.initiator = new QuickFix.Transport.SocketInitiator(
            FixApp.qfApp,
            this.storeFactory,
            this.settings,
            this.logFactory,
            messageFactory);

            this.initiator.Start();

            this.sessionStatus1 = 1;
            this.sessionStatus2 = 1;
        }

        /// <summary>
        /// Starts the sessions from a fixed fix44.cfg in the working directory, always with file
        /// logging. It sets neither loginStart nor the session states.
        /// </summary>
        public void logon2(string username,string pw,string socket, string port,string compid, string subid)
        {
            string cfgFile = "fix44.cfg";

            if (!File.Exists(cfgFile))
            {
                MainWindow.AppWindow.setStatusLine("file not found "+ cfgFile,3);
                return;
            }

            this.settings = new SessionSettings(cfgFile);
            FixApp.qfApp = this;
            this.storeFactory = new FileStoreFactory(this.settings);
            this.messageFactory = new DefaultMessageFactory(QuickFix.FixValues.ApplVerID.FIX50SP2);
            this.logFactory = new FileLogFactory(this.settings);

            this.initiator = new QuickFix.Transport.SocketInitiator(
            FixApp.qfApp,
            this.storeFactory,
            this.settings,
            this.logFactory,
            messageFactory);
            this.initiator.Start();
       }

        /// <summary>
        /// Does nothing unless loginStart is 1. loginStart is cleared before Stop, so a Logout
        /// received during shutdown is queued instead of being shown as a failed logon.
        /// </summary>
        public void logout1()
        {
            if (loginStart == 1)
            {
                this.loginStart = 0;
                this.initiator.Stop();
                this.sessionStatus1 = 0;
                this.sessionStatus2 = 0;
            }
        }


        //=================================================================================
        // Trading Status
        // Call this function in OnLogon
        //=================================================================================
        private void GetTradingStatus()
        {
            // Requests a one-time snapshot; the reply arrives in the TradingSessionStatus overload
            // below.
            var request = new QuickFix.FIX44.TradingSessionStatusRequest();
            request.Set(new TradSesReqID(this.nextID()));
            // FXCM only supports TradingSessionID=FXCM
            request.Set(new TradingSessionID("FXCM"));
            request.Set(new SubscriptionRequestType(SubscriptionRequestType.SNAPSHOT));
            Session.SendToTarget(request, this.sessionID_md);
        }

        public void OnMessage(QuickFix.FIX44.TradingSessionStatusRequest report, SessionID sessionID)
        {
        }

        public void OnMessage(QuickFix.FIX44.TradingSessionStatus status, SessionID sessionID)
        {
            // A single scratch record is reused for every group, and each row added to the table
            // is a new MdRec built from it.
            MdRec symbolsData = new MdRec("", "", "", "", "", "", "","","","","","");

            // The symbol table is rebuilt from scratch on each status reply.
            if (MainWindow.AppWindow.mdList != null)
                MainWindow.AppWindow.mdList.Clear();

            tradingStatusCount++;

            System.Console.WriteLine("TradingSessionStatus" );
            // NoRelatedSym gives the number of symbol groups, which are numbered from 1.
            int noRelatedSym = Convert.ToInt32(status.GetString(Tags.NoRelatedSym));
            for (int i = 1; i <= noRelatedSym; i++)
            {
             
                status.GetGroup(i, symbolsGroup);
                symbolsData.Symbol = symbolsGroup.GetString(Tags.Symbol);
                // Custom tags 9003, 9004 and 9094 fill RollB, RollS and MaxQty; all price fields
                // start empty.
                symbolsData.RollB = symbolsGroup.GetString(9003);
                symbolsData.RollS = symbolsGroup.GetString(9004);
                symbolsData.MaxQty = symbolsGroup.GetString(9094);

                symbolsData.Ask = "";
                symbolsData.Bid = "";
                symbolsData.High = "";
                symbolsData.Low = "";
                symbolsData.MMR = "";
                symbolsData.PipCost = "";
                symbolsData.Spread = "";
                symbolsData.Time = "";

                // The table is keyed by symbol. The MdRec constructor takes RollS before RollB.
                MainWindow.AppWindow.mdList.Add(symbolsData.Symbol,
                    new MdRec(
                        symbolsData.Symbol,
                        symbolsData.Bid,
                        symbolsData.Ask,
                        symbolsData.Spread,
                        symbolsData.Time,
                        symbolsData.High,
                        symbolsData.Low,
                        symbolsData.RollS,
                        symbolsData.RollB,
                        symbolsData.PipCost,
                        symbolsData.MMR,
                        symbolsData.MaxQty
                        )
                    );
            }
            MainWindow.AppWindow.setSymbolsOrder();
        }

        public void OnMessage(QuickFix.FIX44.MarketDataSnapshotFullRefresh msg, SessionID s)
        {
            // Updates this symbol's row in the main window's table. The symbol must already be
            // there from the trading status reply.
            string symbol = msg.GetString(Tags.Symbol);
            string bid = "";
            string ask = "";
            string high = "";
            string low = "";
            string sendingTime = "";
            int i;
            long msTime;

            decimal dspread;
            dspread = 0;
           
            // Tag 9080 decides below whether the spread is scaled.
            string pipLocation = msg.GetString(9080);
            DateTime timeMC = DateTime.UtcNow;//Since Ctrader uses UTC time, must convert before operation.
            
            int noMDEntries = Convert.ToInt32(msg.GetString(Tags.NoMDEntries));
            QuickFix.FIX44.MarketDataSnapshotFullRefresh.NoMDEntriesGroup messageGroup = new QuickFix.FIX44.MarketDataSnapshotFullRefresh.NoMDEntriesGroup();

            // When at least update_price_sec seconds have passed since the last sample, the
            // latency is logged and the prices are still applied. Otherwise a snapshot is dropped
            // if a second or more has passed, and applied if less has. With update_price_sec = 5,
            // snapshots in the first second after a sample update the table, those between 1 and 5
            // seconds are dropped, and the first one after 5 seconds takes a new sample.
            timeSinceLastPrice = DateTime.UtcNow - last_price_time;
            // The whole span since the last latency entry, in seconds, is compared with the interval.
            if (timeSinceLastPrice.TotalSeconds >= MainWindow.AppWindow.update_price_sec)
            {
                sendingTime = msg.Header.GetString(Tags.SendingTime);
                // SendingTime has the form yyyyMMdd-HH:mm:ss.fff, so characters 9, 12 and 15 start
                // the hours, minutes and seconds, and the last three are milliseconds. For
                // 14:05:30.250 this gives 50,400,000 + 300,000 + 30,000 + 250 = 50,730,250 ms
                // since midnight.
                sentMs = Convert.ToInt16(sendingTime.Substring(9, 2)) * 3600000 + Convert.ToInt16(sendingTime.Substring(12, 2)) * 60000 + Convert.ToInt16(sendingTime.Substring(15, 2)) * 1000 + Convert.ToInt16(sendingTime.Substring(sendingTime.Length - 3, 3));
                receivedMs = (timeMC.Hour) * 3600000 + timeMC.Minute * 60000 + ((timeMC.Second) * 1000) + (timeMC.Millisecond);
                // Both values are milliseconds since UTC midnight, so receiving at 14:05:30.262
                // against the 50,730,250 above logs 12.
                msTime = (receivedMs - sentMs);
                MainWindow.AppWindow.addMsgToLog(msTime.ToString());
                last_price_time = DateTime.UtcNow;
            }
            else if (timeSinceLastPrice.TotalSeconds >= 1)
            {
                return;
            }

            // Entry types follow FIX MDEntryType: 0 is bid, 1 offer, 7 trading session high and 8
            // low. Any other type only refreshes the time.
            for (i = 1; i <= noMDEntries; i++)
            {
                msg.GetGroup(i, messageGroup);
                string entryType = messageGroup.GetString(Tags.MDEntryType);

                if (entryType == "0")
                {
                    bid = messageGroup.GetString(Tags.MDEntryPx);
                    MainWindow.AppWindow.mdList[symbol].Bid = bid;
                }
                else if (entryType == "1")
                {
                    ask = messageGroup.GetString(Tags.MDEntryPx);
                    MainWindow.AppWindow.mdList[symbol].Ask = ask;
                }
                else if (entryType == "7")
                {
                    high = messageGroup.GetString(Tags.MDEntryPx);
                    MainWindow.AppWindow.mdList[symbol].High = high;
                }
                else if (entryType == "8")
                {
                    low = messageGroup.GetString(Tags.MDEntryPx);
                    MainWindow.AppWindow.mdList[symbol].Low = low;
                }

                sendingTime = msg.Header.GetString(Tags.SendingTime);
                // The row's time is the message's SendingTime, written once per entry.
                MainWindow.AppWindow.mdList[symbol].Time = sendingTime;

                // The spread is only computed once both bid and ask have been seen in this
                // message, since bid and ask start empty for every snapshot.
                if ((bid != "") && (ask != ""))
                {
                    // Decimal subtraction keeps the quoted precision: ask 1.23468 minus bid
                    // 1.23456 gives 0.00012.
                    dspread = Convert.ToDecimal(ask) - Convert.ToDecimal(bid);
                    string dsp = Convert.ToString(dspread);
                    
                    if (pipLocation == "1")
                    {
                        int lenDecimal;
                        // lenDecimal counts the dot plus the decimals. "1.23456" gives 7 - 1 = 6,
                        // so the spread is multiplied by 10000; "110.123" gives 7 - 3 = 4, so it
                        // is multiplied by 100.
                        lenDecimal = bid.Length - bid.IndexOf('.');
                        if (lenDecimal > 4)
                            dspread = dspread * 10000;
                        else
                            dspread = dspread * 100;

                        dsp = Convert.ToString(dspread);
                        lenDecimal = dsp.IndexOf('.');
                        // Keeps one digit after the point without rounding: 0.00012 × 10000 =
                        // 1.20000, shown as "1.2".
                        dsp = dsp.Substring(0, lenDecimal + 2);
                    }

                    // Without the tag 9080 value "1", the raw price difference is stored.
                    MainWindow.AppWindow.mdList[symbol].Spread = dsp;
                }

            }
        }

        /// <summary>
        /// Sends a market data request for one symbol on the market-data session. subscribe is the
        /// FIX SubscriptionRequestType, where '1' subscribes to snapshots plus updates and '2'
        /// cancels. The request ID comes from the symbol, so a cancel reuses its subscription's ID.
        /// </summary>
        public void subscribeSymbol(string symbol, char subscribe) //e.g. subscribe ='1' etc.
        {
            string mdReqID = "Request_" + symbol;

            QuickFix.FIX44.MarketDataRequest request = new QuickFix.FIX44.MarketDataRequest();
            // Asks for full snapshots of the whole book (depth 0), with bid and offer entries.
            request.SetField(new MDUpdateType(MDUpdateType.FULL_REFRESH));
            request.SetField(new MDReqID(mdReqID));
            request.SetField(new SubscriptionRequestType(subscribe));
            request.SetField(new MarketDepth(0));
            request.SetField(new NoRelatedSym(1));
            QuickFix.FIX44.MarketDataRequest.NoRelatedSymGroup group = new QuickFix.FIX44.MarketDataRequest.NoRelatedSymGroup();
            group.SetField(new Symbol(symbol));
            request.AddGroup(group);
            QuickFix.FIX44.MarketDataRequest.NoMDEntryTypesGroup group2 = new QuickFix.FIX44.MarketDataRequest.NoMDEntryTypesGroup();
            group2.SetField(new MDEntryType(MDEntryType.BID)); //Bid = 0, offer = 1
            request.AddGroup(group2);
            group2.SetField(new MDEntryType(MDEntryType.OFFER)); //Bid = 0, offer = 1
            request.AddGroup(group2);

            Session.SendToTarget(request, sessionID_md);

        }


        /// <summary>
        /// Sends one request for every symbol in the main window's table under a fixed request ID.
        /// With an empty table, NoRelatedSym is 0 and no symbol group is added.
        /// </summary>
        public void subscribeAllSymbols(char subscribe) //e.g. subscribe ='1' etc.
        {
            string mdReqID = "Request_all";
            int symbolCount = MainWindow.AppWindow.mdList.Count;

            QuickFix.FIX44.MarketDataRequest request = new QuickFix.FIX44.MarketDataRequest();
            request.SetField(new NoRelatedSym(0));
            request.SetField(new MDReqID(mdReqID));
            request.SetField(new SubscriptionRequestType(subscribe));
            request.SetField(new MarketDepth(0));

            request.SetField(new NoRelatedSym(symbolCount));
            QuickFix.FIX44.MarketDataRequest.NoRelatedSymGroup group = new QuickFix.FIX44.MarketDataRequest.NoRelatedSymGroup();
            // A single group object is refilled with each key before it is added.
            foreach (string k in MainWindow.AppWindow.mdList.Keys)
            {
                group.SetField(new Symbol(k));
                request.AddGroup(group);
            }
       
            QuickFix.FIX44.MarketDataRequest.NoMDEntryTypesGroup group2 = new QuickFix.FIX44.MarketDataRequest.NoMDEntryTypesGroup();
            group2.SetField(new MDEntryType(MDEntryType.BID)); //Bid = 0, offer = 1
            request.AddGroup(group2);
            group2.SetField(new MDEntryType(MDEntryType.OFFER)); //Bid = 0, offer = 1
            request.AddGroup(group2);

            // As in subscribeSymbol, bid and offer are the only entry types requested.
            Session.SendToTarget(request, sessionID_md);

        }

    }
}
