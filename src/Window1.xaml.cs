/*
 * Backs the main contact-list window. A 500 ms DispatcherTimer polls Controller.Thrift for table
 * changes and folds CLIENTS_LIST, ACTIVITY and MESSAGES rows into three user lists: all users
 * keyed by name, online users, and a text-filtered subset. getDataContext picks which list the
 * ListBox shows, and the click handlers index that same list with listBox1.SelectedIndex, so
 * DataContext and getDataContext must stay in step. The value converters feed the XAML bindings,
 * and several read shared state through Controller, such as the unread set and the main window's
 * online list. Opening a chat reuses a registered ChatWindow when one exists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Input;
using System.Linq;
using System.Globalization;
using Microsoft.Win32;

namespace QuabeDor
{
    [ValueConversion(typeof(object), typeof(string))]
    public class IconConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// One instance, created on first ProvideValue, is shared by every XAML use of this markup
        /// extension.
        /// </summary>
        static IconConverter _converter = null;
        public object Convert(object value, System.Type targetType,
        object parameter, System.Globalization.CultureInfo culture)
        {
            // The bound value must be a boxed long user key; any other type throws
            // InvalidCastException.
            long key = (long)value;
            // Unread mail takes priority, so an online user with unread messages shows the letter
            // icon rather than the online icon.
            if (Controller.Thrift._unreadclients.Contains(key))
                return "/QuabeDor;component/Resources/letter.png";
            // Online state comes from the main window's list, not from Man.status, so the icon
            // depends on _users_online being current at refresh time.
            foreach (Man man in Controller.Windows.GetMainWindow()._users_online)
                if (man.key == key)
                    return "/QuabeDor;component/Resources/client_on.png";
            return "/QuabeDor;component/Resources/client_off.png";
        }

        public object ConvertBack(object value, System.Type targetType,
        object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null)
                _converter = new IconConverter();

            return _converter;
        }
    }

    [ValueConversion(typeof(object), typeof(bool))]
    public class IsCheckedConverter : MarkupExtension, IValueConverter
    {
        static IsCheckedConverter _converter = null;
        public object Convert(object value, System.Type targetType,
        object parameter, System.Globalization.CultureInfo culture)
        {
           // The bound value is ignored; the result is the inverse of ShowAllUsers, so the check
           // is on while only online users are listed.
           return (!Controller.Windows.GetMainWindow().ShowAllUsers);
        }

        public object ConvertBack(object value, System.Type targetType,
        object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (_converter == null)
                _converter = new IsCheckedConverter();

            return _converter;
        }
    }

    [ValueConversion(typeof(object), typeof(string))]
    public class ColumnNumConverter : ConverterBase<ColumnNumConverter>
    {
        public override object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            int type = (int)value;
            // Only type 1 maps to column "1"; 0, 2 or any other value falls to column "0".
            if (1 != type)
                return "0";//left
            else
                return "1";//right
        }
    }

    [ValueConversion(typeof(object), typeof(string))]
    public class TextBlockColorConverter : ConverterBase<TextBlockColorConverter>
    {
        public override object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            int type = (int)value;
            // Same split as ColumnNumConverter: type 1 gets the grey background, every other type
            // gets white.
            if (1 != type)
                return "White";//left
            else
                return "#FFE9E9E9";//right
        }
    }

    [ValueConversion(typeof(object), typeof(string))]
    public class DateTimeConverter : ConverterBase<DateTimeConverter>
    {
        public override object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            DateTime date = (DateTime)value;
            // Example with now at 14:05 today: a 14:05:12 stamp shows with seconds, a 13:50 stamp
            // shows as short time, and yesterday's stamp shows only the short date.
            if (date.Date == System.DateTime.Now.Date)
            {
                if (date.TimeOfDay.Hours == System.DateTime.Now.TimeOfDay.Hours &&
                    date.TimeOfDay.Minutes == System.DateTime.Now.TimeOfDay.Minutes)
                    return date.ToLongTimeString();
                else
                    return date.ToShortTimeString();
            }
            return date.ToShortDateString();
        }
    }

    [ValueConversion(typeof(object), typeof(string))]
    public class ForegroundConverter : ConverterBase<ForegroundConverter>
    {
        public override object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            ChatWindow.MsgType type = (ChatWindow.MsgType)value;
            // Anything but a text message, that is a file notice, is drawn in blue.
            if (ChatWindow.MsgType.message != type)
                return "Blue";
            else
                return "Black";
        }
    }

    public struct DownloadingFile
    {
        /// <summary>
        /// SortedList keeps the received byte blocks ordered by their int key whatever order they
        /// arrive in.
        /// </summary>
        public SortedList<int, List<byte>> _blocks;
        public int _fileid;
    }


    public partial class Window1 : Window
    {
        public static readonly DependencyProperty ShowAllUsersProperty = DependencyProperty.Register("ShowAllUsers", typeof(bool), typeof(Window1), new UIPropertyMetadata(null));
        private DispatcherTimer _timer;                 //timer for polling DB updates
        private SortedList<string, Man> _users;         //all users in the list
        public List<Man> _users_online = new List<Man>();//list of online users
        private List<Man> _users_visible = new List<Man>();//list of users which are visible right now
        /// <summary>
        /// Seeded with -1 mapped to -1 so the key -1 entry always resolves; ACTIVITY deletions
        /// arrive as activity ids and are translated through this map.
        /// </summary>
        private Dictionary<long, long> _user_by_actkey = new Dictionary<long, long>();//mapping "ACTIVITY"."ID" to "CLIENTS_LIST"."ID"

        public Window1()
        {
            try
            {
                // The controllers are created before InitializeComponent because the converters
                // and handlers reach the window and the Thrift state through Controller.
                Controller.Thrift = new ThriftController();
                Controller.Windows = new WindowsController(this);

                InitializeComponent();
                // These assignments replace the lists created by the field initializers.
                _users = new SortedList<string, Man>();
                _users_online = new List<Man>();
                _users_visible = new List<Man>();

                string path = "/QuabeDor;component/Resources/client_off.png";
                // Key -1 is a placeholder entry placed in both the online and the full list, so it
                // stays selectable in either view.
                _users_online.Add(new Man() { key = -1, status = "Всем", icon = path, name = "Всем", bgcolor = "White" });
                _users.Add("Всем", new Man() { key = -1, status = "Всем", icon = path, name = "Всем", bgcolor = "White" });
                _user_by_actkey = new Dictionary<long, long>();
                _user_by_actkey.Add(-1, -1);
                ShowAllUsers = true;

                // SortedList.Values is a live view, so later Clear and Add calls on _users show up
                // after a Refresh without reassigning DataContext.
                this.DataContext = _users.Values;
                _timer = new DispatcherTimer();
                _timer.Tick += new EventHandler(Timer_tick);
                // 500 ms gives two polls a second.
                _timer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                _timer.Start();
            }
            catch (Exception ex)
            {
                // Any setup failure is logged and the window closes instead of showing half
                // initialized.
                Controller.WriteException(ex, true);
                this.Close();
            }
        }
        public void ShowCustomBalloon(ChatWindow.Msg msg)
        {   //creates a balloon with new msg
            Samples.FancyBalloon b = new Samples.FancyBalloon(msg);
            // The previous balloon is closed first so only the newest message shows; the new one
            // fades out after 4000 ms.
            this.MyNotifyIcon.CloseBalloon();
            this.MyNotifyIcon.ShowCustomBalloon(b, PopupAnimation.Fade, 4000);
        }
        public void OpenChatWindow(Man user)
        {   //This fuction opens or activates chatwindow with specific user
            try
            {
                // An existing registered window for this key is only activated; otherwise a new
                // one is registered under the key and scrolled to its last message.
                ChatWindow post = Controller.Windows.GetChatWindow(user.key);
                if (null == post)
                {
                    post = new ChatWindow(user);
                    Controller.Windows.RegisterChatWindow(post, user.key);
                    post.Show();
                    post.listBox1.Items.MoveCurrentToLast();
                    post.listBox1.ScrollIntoView(post.listBox1.Items.CurrentItem);
                }
                else
                {
                    post.Activate();
                }
                // Highlighting is recomputed from the current _unreadclients set for both lists,
                // the same way Timer_tick does, then the ListBox is refreshed.
                foreach (Man man in _users.Values)
                    if (Controller.Thrift._unreadclients.Contains(man.key))
                        man.bgcolor = "Orange";
                    else
                        man.bgcolor = "White";
                foreach (Man man in _users_online)
                    if (Controller.Thrift._unreadclients.Contains(man.key))
                        man.bgcolor = "Orange";
                    else
                        man.bgcolor = "White";
                listBox1.Items.Refresh();
            }
            catch (System.ApplicationException) { }
            catch (Exception ex)
            {
                Controller.WriteException(ex, false);
            }
        }
        public void OpenChatWindow(long userid)
        {   //This fuction opens or activates chatwindow with specific user
            try
            {
                // The lookup searches only the list currently shown, so a user hidden by the
                // filter or by the online-only view is not opened.
                if (this.getDataContext().ToList().Exists(x => x.key == userid))
                {
                    Man man = this.getDataContext().ToList().Find(x => x.key == userid);
                    OpenChatWindow(man);
                }
            }
            catch (System.ApplicationException) { }
            catch (Exception ex)
            {
                Controller.WriteException(ex, false);
            }
        }

        void SendMsg_click(Object sender, EventArgs e)
        {
            // Nothing is selected, so there is no user to open.
            if (-1 == listBox1.SelectedIndex)
                return;
            // SelectedIndex is valid for getDataContext only because the same list was assigned as
            // DataContext.
            OpenChatWindow(getDataContext()[listBox1.SelectedIndex]);
        }
        void SendFile_click(Object sender, EventArgs e)
        {
            if (-1 == listBox1.SelectedIndex)
                return;
            Man man = getDataContext()[listBox1.SelectedIndex];
            OpenFileDialog open = new OpenFileDialog();
            open.Title = "Выберите файл для отправки";
            // ShowDialog returns a nullable bool, so the comparison with true treats both cancel
            // and null as no choice.
            if (true == open.ShowDialog())
            {
                Controller.Thrift.SendFile(man.key, open.FileName);
            }
        }
        void grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount >= 2)
            {   //if double-click
                OpenChatWindow(getDataContext()[listBox1.SelectedIndex]);
            }
        }

        void Timer_tick(Object sender, EventArgs e)
        {   //Timer handler, that polls our DB and updates user list
            try
            {
                // A client id of -1 means it is not loaded yet, so every tick retries ReloadClient
                // before fetching updates.
                if (-1 == Controller.Thrift._clientid)
                    Controller.Thrift.ReloadClient();

                TableUpdates updates = Controller.Thrift.getUpdates();
                bool changed = false;
                bool unread = false;
                foreach (TableUpdate update in updates.Updates)
                {
                    if (update.TableName == "CLIENTS_LIST")
                    {   //update client list
                        // Deleted_id -1 resets the table, so the full list is rebuilt with only
                        // the key -1 entry; 0 is an insert, and other values are ignored for this
                        // table.
                        if (-1 == update.Deleted_id)
                        {
                            _users.Clear();
                            string path = "/QuabeDor;component/Resources/client_off.png";
                            _users.Add("Всем", new Man() { key = -1, status = "Всем", icon = path, name = "Всем", bgcolor = "White" });
                            changed = true;
                        }
                        else if (0 == update.Deleted_id)
                        {
                            string path = "/QuabeDor;component/Resources/client_off.png";
                            // Fields[1] is the client key and Fields[2] the name, which is also
                            // the SortedList key; a duplicate name makes Add throw, and the catch
                            // below logs it and closes the main window.
                            _users.Add(update.Fields[2], new Man() { key = Convert.ToInt64(update.Fields[1]), status = "offline", icon = path, name = update.Fields[2], bgcolor = "White" });
                            changed = true;
                        }
                    }
                    if (update.TableName == "ACTIVITY")
                    {   //update client activity
                        if (0 == update.Deleted_id)
                        {
                            // Fields[0] is the activity row id and Fields[1] the client key; an
                            // activity id that is already known keeps its first mapping.
                            if (false == _user_by_actkey.ContainsKey(Convert.ToInt64(update.Fields[0])))
                                _user_by_actkey.Add(Convert.ToInt64(update.Fields[0]), Convert.ToInt64(update.Fields[1]));
                            string path = "/QuabeDor;component/Resources/client_on.png";
                            // The current client's own activity is mapped but never added to the
                            // online list.
                            if (Convert.ToInt64(update.Fields[1]) != Controller.Thrift._clientid) //If not logoned ourselves
                            {
                                _users_online.Add(new Man() { key = Convert.ToInt64(update.Fields[1]), status = "online", icon = path, name = update.Fields[2], bgcolor = "White" });
                                foreach (Man man in _users.Values)
                                    if (man.key == Convert.ToInt64(update.Fields[1]))
                                    {
                                        man.status = "online";
                                        break;
                                    }
                            }
                        }
                        else if (-1 == update.Deleted_id)
                        {
                            // An ACTIVITY reset empties the online list and the map, then re-seeds
                            // the key -1 entry in both, as the constructor does.
                            _user_by_actkey.Clear();
                            _users_online.Clear();
                            string path = "/QuabeDor;component/Resources/client_off.png";
                            _users_online.Add(new Man() { key = -1, status = "Всем", icon = path, name = "Всем", bgcolor = "White" });
                            _user_by_actkey.Add(-1, -1);
                        }
                        else if (_user_by_actkey.ContainsKey(update.Deleted_id))
                        {
                            long deleteduserid = _user_by_actkey[update.Deleted_id];
                            foreach (Man man in _users.Values)
                                if (man.key == deleteduserid)
                                {
                                    man.status = "offline";
                                    // The mapping is removed only when the user was found in
                                    // _users.
                                    _user_by_actkey.Remove(update.Deleted_id);
                                    break;
                                }
                            foreach (Man man in _users_online)
                                if (man.key == deleteduserid)
                                {
                                    // Removing inside the foreach is followed at once by break, so
                                    // the enumerator is never advanced after the change.
                                    _users_online.Remove(man);
                                    break;
                                }
                        }
                        // Any ACTIVITY row marks the list changed, even an unknown deletion.
                        changed = true;
                    }
                    // Any MESSAGES row that is not a reset triggers a recolor; who is highlighted
                    // comes from _unreadclients, not from the update.
                    if (update.TableName == "MESSAGES" && -1 != update.Deleted_id)
                    {   //someone send message to us, so, highlight the correspondent
                        unread = true;
                    }
                }
                if (unread)
                {   //someone send message to us, so, highlight the correspondent
                    foreach (Man man in _users.Values)
                        if (Controller.Thrift._unreadclients.Contains(man.key))
                            man.bgcolor = "Orange";
                        else
                            man.bgcolor = "White";
                    foreach (Man man in _users_online)
                        if (Controller.Thrift._unreadclients.Contains(man.key))
                            man.bgcolor = "Orange";
                        else
                            man.bgcolor = "White";
                    changed = true;
                }
                // Refresh runs at most once per tick, however many updates arrived.
                if (changed)
                    listBox1.Items.Refresh();

                // History is fetched on every tick, even when no updates came in.
                Controller.Thrift.getHistory();
            }
            catch (Exception ex)
            {
                Controller.WriteException(ex, true);
                // A polling failure is logged and the application's main window is closed.
                if (null != Application.Current.MainWindow)
                    Application.Current.MainWindow.Close();
            }
        }
        protected IList<Man> getDataContext()
        {
            // Priority: non-empty filter text shows the filtered list regardless of ShowAllUsers;
            // otherwise the full or the online list.
            if (textBox.Text.Length > 0)
                return _users_visible;
            if (ShowAllUsers)
                return _users.Values;
            return _users_online;
        }
        public bool ShowAllUsers
        {
            get { return (bool)GetValue(ShowAllUsersProperty); }
            set { SetValue(ShowAllUsersProperty, value); }
        }
        private void textbox_TextChanged(object sender, TextChangedEventArgs e)
        {   //filtering users
            // The filtered list is rebuilt from scratch each time; empty text leaves it empty and
            // getDataContext falls back to the full or online list.
            _users_visible.Clear();
            if (textBox.Text.Length > 0)
            {
                foreach (Man man in _users.Values)
                    if (-1 != man.name.IndexOf(textBox.Text, 0, StringComparison.CurrentCultureIgnoreCase))
                        _users_visible.Add(man);
            }
            // DataContext is reassigned because getDataContext may now return a different list
            // object.
            this.DataContext = getDataContext();
            listBox1.Items.Refresh();
        }
        private void HideOfflineUsers_click(object sender, RoutedEventArgs e)
        {
            // While filter text is present the view stays on the filtered list; the toggle shows
            // once the text is cleared.
            ShowAllUsers = !ShowAllUsers;
            this.DataContext = getDataContext();
            listBox1.Items.Refresh();
        }
    }
}
