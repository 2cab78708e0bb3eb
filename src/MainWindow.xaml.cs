/*
 * Hosts the WPF main window of a FIX test tool, which drives one FixApp instance and shows
 * market-data rows, status text and log text. MdRec holds one symbol's prices as strings, and most
 * of its setters raise PropertyChanged, so the grid cells bound to them repaint when prices
 * change. The window keeps those records in mdList and binds the grid to the dictionary's Values.
 * Methods that FixApp or other threads may call marshal their work through the Dispatcher. Grid
 * checkboxes and the select-all controls set the Active flags and pass subscribe ('1') or
 * unsubscribe ('2') codes to FixApp. Several handlers add or replace the grid view's sort
 * descriptions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Diagnostics;
using System.ComponentModel;
using Microsoft.Win32;
using System.Diagnostics.Eventing.Reader;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using CheckBox = System.Windows.Controls.CheckBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;

namespace FixLatencyTest
{
    /// <summary>
    /// One market-data row for one symbol, bound to a row of dgMD. Every value is kept as a string,
    /// exactly as it is shown.
    /// </summary>
    public class MdRec : INotifyPropertyChanged
    {
        private string _symbol = string.Empty;
        private string _ask = string.Empty;
        private string _bid = string.Empty;
        private string _spread = string.Empty;
        private string _time = string.Empty;
        private string _active = string.Empty;
        private string _high = string.Empty;
        private string _low = string.Empty;
        private string _rolls = string.Empty;
        private string _rollb = string.Empty;
        private string _pipcost = string.Empty;

        /// <summary>
        /// Active is not a parameter, so each new record starts inactive (false). Every other value
        /// is assigned through its property setter.
        /// </summary>
        public MdRec(string symbol, string bid, string ask, string spread, string time, string high, string low, string rollS, string rollB, string pipCost, string mmr, string maxQty)
        {
            this.Symbol = symbol;
            this.Bid = bid;
            this.Ask = ask;
            this.Spread = spread;
            this.Time = time;
            this.High = high;
            this.Low = low;
            this.RollS = rollS;
            this.RollB = rollB;
            this.PipCost = pipCost;
            this.MMR = mmr;
            this.MaxQty = maxQty;
        }

        /// <summary>
        /// Each notifying setter raises PropertyChanged only when the new string differs by value.
        /// Writing the same price twice therefore causes no repaint.
        /// </summary>
        public string Symbol
        {
            get
            {
                return this._symbol;
            }
            set
            {
                if (this._symbol != value)
                {
                    this._symbol = value;
                    NotifyPropertyChanged("Symbol");
                }
            }
        }

        public string Ask
        {
            get
            {
                return this._ask;
            }
            set
            {
                if (this._ask != value)
                {
                    this._ask = value;
                    NotifyPropertyChanged("Ask");
                }
            }
        }

        public string Bid
        {
            get
            {
                return this._bid;
            }
            set
            {
                if (this._bid != value)
                {
                    this._bid = value;
                    NotifyPropertyChanged("Bid");
                }
            }
        }

        public string Spread
        {
            get
            {
                return this._spread;
            }
            set
            {
                if (this._spread != value)
                {
                    this._spread = value;
                    NotifyPropertyChanged("Spread");
                }
            }
        }

        public string Time
        {
            get
            {
                return this._time;
            }
            set
            {
                if (this._time != value)
                {
                    this._time = value;
                    NotifyPropertyChanged("Time");
                }
            }
        }

        /// <summary>
        /// This auto-property raises no change notification. Code that changes it has to refresh
        /// the grid itself, as setAllSymbolsActive does.
        /// </summary>
        public bool Active { get; set; }

        public string High
        {
            get
            {
                return this._high;
            }
            set
            {
                if (this._high != value)
                {
                    this._high = value;
                    NotifyPropertyChanged("High");
                }
            }
        }
        public string Low
        {
            get
            {
                return this._low;
            }
            set
            {
                if (this._low != value)
                {
                    this._low = value;
                    NotifyPropertyChanged("Low");
                }
            }
        }
        /// <summary>
        /// RollS through MaxQty are plain auto-properties. Bound cells show the value that was
        /// present when the row was drawn and won't update if it changes later.
        /// </summary>
        public string RollS { get; set; }
        public string RollB { get; set; }
        public string PipCost { get; set; }
        public string MMR { get; set; }
        public string MaxQty { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The name passed in must match the property name exactly, or bindings will ignore the
        /// notification. With no subscribers, nothing is raised.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }

    public class MdRecListData
    {
        public List<MdRec> MdRecList { get; set; }
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        /// <summary>
        /// The single FIX engine wrapper used by this window. Its sessionStatus1 and sessionStatus2
        /// values decide what the login and logout buttons do.
        /// </summary>
        FixApp app = new FixApp();
        /// <summary>
        /// Set in the constructor, so code outside the window can reach the grid data through this
        /// static.
        /// </summary>
        public static MainWindow AppWindow;
        /// <summary>
        /// Keyed by symbol and bound to the grid through Values. That collection raises no change
        /// events, so rows added later appear only after an Items.Refresh. setPricesDG expects the
        /// key to already exist.
        /// </summary>
        public Dictionary<string, MdRec> mdList = new Dictionary<string, MdRec>();
        /// <summary>
        /// Holds the last whole number parsed from tx_update_price_sec. It is 10 until such a
        /// number is typed.
        /// </summary>
        public int update_price_sec = 10;
        /// <summary>
        /// Toggled only by the save-logs checkbox handlers shown here.
        /// </summary>
        public bool saveFixLogs = false;

        public MainWindow()
        {
            // This must run first, because the setStatusLine calls below write to named text
            // blocks that it creates.
            InitializeComponent();

            AppWindow = this;

            setStatusLine("Disconnected", 1);
            setStatusLine("Disconnected", 2);

            app.sessionStatus1 = 0;
            app.sessionStatus2 = 0;

            // The grid shows the Values view of mdList, so MdRec objects are the grid's items.
            dgMD.ItemsSource = mdList.Values;
        }

        private void MenuItem_Click_login(object sender, RoutedEventArgs e)
        {
        }

        private void bt_openFileCfg_Click(object sender, RoutedEventArgs e)
        {
            string path;

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Multiselect = false;
            openFileDialog.Filter = "settings file (*.cfg)|*.cfg";
            openFileDialog.RestoreDirectory = true;
            openFileDialog.Title = "Select settings.cfg file";

            if (openFileDialog.ShowDialog() == true)
            {
                path = openFileDialog.FileName;
                this.tx_settingsFile.Text = path;
            }
        }

        /// <summary>
        /// Updates only the fields whose session status is 0, leaving any other text in place. When
        /// logging is on, it also prints app.logoutMsg. The 0x01 FIX field separators are replaced
        /// by spaces so each message reads on one line.
        /// </summary>
        public void setStatusLine2()
        {
            if (app.sessionStatus1 == 0)
            {
                this.lb_statusTrading.Text = "Disconnected";
            }
            if (app.sessionStatus2 == 0)
            {
                this.lb_statusMD.Text = "Disconnected";
            }
            if (app.displayLog == true)
            {
                foreach (string s in app.logoutMsg)
                {
                    this.LogMDTextBox.AppendText(s.Replace((char)0x01, ' ') + Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread, so background callers block until the text is set.
        /// A statusField of 1 targets the trading label, 2 the market-data label, and 3 the general
        /// status line; any other value changes nothing.
        /// </summary>
        public void setStatusLine(string msg, int statusField)
        {
            this.Dispatcher.Invoke(() =>
            {
                var mw = Application.Current.MainWindow as MainWindow;
                if (statusField == 1)
                {
                    mw.lb_statusTrading.Text = msg;
                }
                if (statusField == 2)
                {
                    mw.lb_statusMD.Text = msg;
                }
                if (statusField == 3)
                {
                    mw.lb_statusLine.Text = msg;
                }
            });
        }

        /// <summary>
        /// A status of 1 rejects the click, and an empty settings path stops the login. A status of
        /// -1 logs the old session out before a new logon. Unchecking the select-all box fires
        /// ch_selectAllSymbols_Unchecked if the box was checked, which clears every Active flag and
        /// sends '2' for all symbols before logon1 runs.
        /// </summary>
        private void bt_login_Click(object sender, RoutedEventArgs e)
        {
            if (app.sessionStatus1 == 1)
            {
                MessageBox.Show("The FIX session already connected.");
                return;
            }
            if (this.tx_settingsFile.Text.Trim().Length == 0)
            {
                MessageBox.Show("To login please select CFG file.");
                return;
            }
            if (app.sessionStatus1 == -1)
            {
                app.logout1();
            }
            this.lb_statusMD.Text = "Connecting";
            this.ch_selectAllSymbols.IsChecked = false;

            app.logon1(this.tx_settingsFile.Text.Trim());
        }

        /// <summary>
        /// After logout1 returns, setStatusLine2 shows "Disconnected" for each session now
        /// reporting status 0 and prints any logout messages.
        /// </summary>
        private void bt_logout_Click(object sender, RoutedEventArgs e)
        {
            if (app.sessionStatus1 == 0)
            {
                MessageBox.Show("The FIX session is not connected");
                return;
            }
            this.lb_statusMD.Text = "Disconnecting";
            app.logout1();
            setStatusLine2();
        }

        /// <summary>
        /// Does nothing unless app.displayLog is set. Invoke waits for the UI thread. When
        /// includeDate is true, the local time and ", " are prefixed, and FIX separators are turned
        /// into spaces.
        /// </summary>
        public void addMsgToLog(string msg, bool includeDate)
        {
            if (app.displayLog == true)
            {
                this.Dispatcher.Invoke(() => {
                    var mw = Application.Current.MainWindow as MainWindow;
                    mw.LogMDTextBox.AppendText((includeDate == true ? System.DateTime.Now.ToString() + ", " : "") + msg.Replace((char)0x01, ' ') + Environment.NewLine);
                });
            }
        }

        public void setSymbolsOrder()
        {
            // Refresh is needed here both to apply the sort and to make the grid pick up entries
            // added to mdList, since its Values collection gives no change notice.
            this.Dispatcher.Invoke(() => {
                var mw = Application.Current.MainWindow as MainWindow;
                mw.dgMD.Items.SortDescriptions.Add(new SortDescription("Symbol", ListSortDirection.Ascending));
                mw.dgMD.Items.Refresh();
            });
        }

        /// <summary>
        /// Returns "" unless col is within the grid's columns, row is below the item count, and
        /// that item is a DataRowView. col then indexes the row's ItemArray directly. For example,
        /// row 0 and col 2 give ItemArray[2] as trimmed text.
        /// </summary>
        public static string getCellValueString(DataGrid dataGrid1, int row, int col)
        {
            string ret = "";
            if (col >= 0)
            {
                if (col < dataGrid1.Columns.Count)
                {
                    if (row < dataGrid1.Items.Count)
                    {
                        if (dataGrid1.Items[row] is System.Data.DataRowView)
                        {
                            DataRowView drv = dataGrid1.Items[row] as System.Data.DataRowView;
                            ret = drv.Row.ItemArray[col].ToString().Trim();
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns "" when the grid has no current column, when the sender's DataContext is not an
        /// MdRec, or when that record's Symbol is null.
        /// </summary>
        private string getSymbolFromGD(object sender)
        {
            string symbol = "";
            // The row of the clicked checkbox is found through the sender's data, so the clicked
            // row's symbol is used whether or not that row is selected.
            if (dgMD.CurrentColumn == null)
            {
                return "";
            }
            MdRec rec = (sender as FrameworkElement)?.DataContext as MdRec;
            if (rec != null)
            {
                symbol = rec.Symbol;
            }
            if (symbol == null)
            {
                symbol = "";
            }
            return symbol;
        }

        /// <summary>
        /// The symbol, possibly "", is passed to FixApp with code '1'. The unchecked handler below
        /// passes '2'.
        /// </summary>
        private void tr_activeSymColumn_Checked(object sender, RoutedEventArgs e)
        {
            string symbol = getSymbolFromGD(sender);
            app.subscribeSymbol(symbol, '1');
        }

        private void tr_activeSymColumn_UnChecked(object sender, RoutedEventArgs e)
        {
            string symbol = getSymbolFromGD(sender);
            app.subscribeSymbol(symbol, '2');
        }

        /// <summary>
        /// Sets every Active flag and repaints before the all-symbols request goes out. The other
        /// three select-all handlers follow the same order.
        /// </summary>
        private void trSymbolsDataGrid_selectAll(object sender, RoutedEventArgs e)
        {
            this.setAllSymbolsActive(true);
            app.subscribeAllSymbols('1');
        }

        private void trSymbolsDataGrid_unSelectAll(object sender, RoutedEventArgs e)
        {
            this.setAllSymbolsActive(false);
            app.subscribeAllSymbols('2');
        }

        private void ch_selectAllSymbols_Checked(object sender, RoutedEventArgs e)
        {
            this.setAllSymbolsActive(true);
            app.subscribeAllSymbols('1');
        }

        private void ch_selectAllSymbols_Unchecked(object sender, RoutedEventArgs e)
        {
            this.setAllSymbolsActive(false);
            app.subscribeAllSymbols('2');
        }

        private void DataGrid_TargetUpdated(object sender, DataTransferEventArgs e)
        {
        }

        /// <summary>
        /// Goes through AppWindow, which the constructor sets to this window. Because Active gives
        /// no notification, Refresh is what makes the checkboxes redraw.
        /// </summary>
        private void setAllSymbolsActive(bool active)
        {
            foreach (string symbol in AppWindow.mdList.Keys)
            {
                AppWindow.mdList[symbol].Active = active;
            }
            this.dgMD.Items.Refresh();
        }

        /// <summary>
        /// Indexing mdList throws KeyNotFoundException if the symbol has no record yet, so a record
        /// must be added before its prices arrive. The notifying setters update the cells without a
        /// refresh.
        /// </summary>
        public void setPricesDG(string symbol, string bid, string ask, string spread)
        {
            this.Dispatcher.Invoke(() =>
            {
                var mw = Application.Current.MainWindow as MainWindow;

                mw.mdList[symbol].Bid = bid;
                mw.mdList[symbol].Ask = ask;
                mw.mdList[symbol].Spread = spread;
            });
        }

        /// <summary>
        /// Clicking the column that is already the primary sort flips its direction; any other
        /// column starts ascending. An empty sort list yields a default description with a null
        /// name, which matches no column. For example, Symbol ascending clicked again becomes
        /// descending. Setting e.Handled stops the grid's built-in sort from replacing these
        /// descriptions.
        /// </summary>
        private void dgMD_Sorting(object sender, DataGridSortingEventArgs e)
        {
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(((DataGrid)sender).ItemsSource);
            ListSortDirection direction = ListSortDirection.Ascending;

            if (view.SortDescriptions.FirstOrDefault().PropertyName == e.Column.SortMemberPath)
            {
                direction = (view.SortDescriptions.FirstOrDefault().Direction == ListSortDirection.Descending) ? ListSortDirection.Ascending : ListSortDirection.Descending;
            }

            view.SortDescriptions.Clear();
            // Add all the fields you want and their direction
            AddSortColumn((DataGrid)sender, e.Column.SortMemberPath, direction);

            // Active has only two values, so rows within each group are then ordered by Symbol in
            // the same direction.
            if (e.Column.SortMemberPath == "Active") AddSortColumn((DataGrid)sender, "Symbol", direction);
            e.Handled = true;
        }

        /// <summary>
        /// Appends the description to the view, then sets the header arrow on every column bound to
        /// that sort path.
        /// </summary>
        void AddSortColumn(DataGrid sender, string sortColumn, ListSortDirection direction)
        {
            System.Windows.Data.CollectionViewSource.GetDefaultView(sender.ItemsSource).SortDescriptions.Add(new SortDescription(sortColumn, direction));
            foreach (var x in sender.Columns.Where(x => x.SortMemberPath == sortColumn))
            {
                x.SortDirection = direction;
            }
        }

        /// <summary>
        /// Throws if no resource named "dgMD" is found, or if it is not a CollectionViewSource.
        /// Existing descriptions are not cleared, so they keep priority over these two.
        /// </summary>
        private void btnSort_Click(object sender, RoutedEventArgs e)
        {
            var cvs = (CollectionViewSource)this.FindResource("dgMD");
            cvs.SortDescriptions.Add(new SortDescription("Active", ListSortDirection.Ascending));
            cvs.SortDescriptions.Add(new SortDescription("Symbol", ListSortDirection.Ascending));
        }

        /// <summary>
        /// A descending sort on a bool puts true before false, so active symbols come first, in
        /// alphabetical order. The column header arrows are left unchanged.
        /// </summary>
        private void bt_avtive_group_Click(object sender, RoutedEventArgs e)
        {
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(dgMD.ItemsSource);

            view.SortDescriptions.Clear();

            SortDescription sd = new System.ComponentModel.SortDescription("Active", System.ComponentModel.ListSortDirection.Descending);
            view.SortDescriptions.Add(sd);

            sd = new System.ComponentModel.SortDescription("Symbol", System.ComponentModel.ListSortDirection.Ascending);
            view.SortDescriptions.Add(sd);
        }

        /// <summary>
        /// Kill ends the process at once. Window closing handlers and FixApp's logout do not run.
        /// </summary>
        private void onExit_program(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        private void onHelp_about(object sender, RoutedEventArgs e)
        {
            About aboutWindow = new About();
            // Show opens the About window without blocking this one.
            aboutWindow.Show();
        }

        private void ch_saveLogs_Checked(object sender, RoutedEventArgs e)
        {
            this.saveFixLogs = true;
        }

        private void ch_saveLogs_Unchecked(object sender, RoutedEventArgs e)
        {
            this.saveFixLogs = false;
        }

        private void dgMD_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Rejects any typed text that contains a non-digit. For example, "5a" is blocked while
        /// "57" is accepted.
        /// </summary>
        private void NumberValidationTextBox1(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+"); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Empty text, or digits too large for int such as "99999999999", fail the check and leave
        /// the previous value in place. "0" is accepted and stored as 0.
        /// </summary>
        private void tx_update_price_sec_TextChanged(object sender, TextChangedEventArgs e)
        {
            int result;
            if (this.tx_update_price_sec.Text.Trim().Length > 0 && int.TryParse(this.tx_update_price_sec.Text.Trim(), out result))
            {
                this.update_price_sec = result;
            }
        }

        /// <summary>
        /// Writes to tb_latency rather than the FIX log, and does so whether or not displayLog is
        /// set. Each line starts with a UTC timestamp. BeginInvoke queues the work without waiting,
        /// so the catch only sees errors raised while queuing. Errors inside the queued lambda
        /// occur later, on the UI thread.
        /// </summary>
        public void addMsgToLog(string msg)
        {
            try
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    var mw = Application.Current.MainWindow as MainWindow;
                    string str = DateTime.UtcNow.ToString() + "    " + msg + "\r";

                    mw.tb_latency.AppendText(str);

                }));
            }
            catch (Exception ex)
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    var mw = Application.Current.MainWindow as MainWindow;
                    mw.tb_latency.AppendText("Error: " + ex.ToString() + ", \n");

                }));
            }
        }
    }
}
