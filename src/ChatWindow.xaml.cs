using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace QuabeDor
{
    /// <summary>
    /// The conversation with one contact. The list shows that contact's conversation from
    /// ThriftController, which refreshes it as updates arrive.
    /// </summary>
    public partial class ChatWindow : Window
    {
        /// <summary>
        /// A text message is the default and is drawn black; a file notice is drawn blue.
        /// </summary>
        public enum MsgType
        {
            message,
            file
        }

        /// <summary>
        /// One entry of a conversation: a text, merged from the rows of its blocks, or a file notice.
        /// </summary>
        public class Msg
        {
            public MsgType msgtype { get; set; }
            public long id { get; set; }
            public List<long> _ids { get; set; }
            public long idclient { get; set; }
            public long idfrom { get; set; }
            public long message { get; set; }
            public string time { get; set; }
            public int blocknum { get; set; }
            public int blockquantity { get; set; }
            public string text { get; set; }
            public Dictionary<int, string> _blocks { get; set; }
            public int incoming { get; set; }
            public string date { get; set; }
            public int unread { get; set; }
            public string img { get; set; }
            public DateTime datetime { get; set; }

            /// <summary>
            /// Merges another row of the same message: its row id, its block, the text rebuilt in
            /// block order, and its unread flag, which is the newer one.
            /// </summary>
            public void SetMessage(Msg msg)
            {
                if (!_ids.Contains(msg.id))
                    _ids.Add(msg.id);
                _blocks[msg.blocknum] = msg.text;
                text = string.Concat(_blocks.OrderBy(b => b.Key).Select(b => b.Value));
                unread = msg.unread;
            }
        }

        private Man _user;

        public ChatWindow(Man user)
        {
            InitializeComponent();
            _user = user;
            Title = user.name;
            var messages = Controller.Thrift.getMessages(user.key).Values;
            listBox1.ItemsSource = messages;
            // Opening the chat reads it: the contact loses its unread mark, and its unread received
            // messages are marked read on the server. A file notice's id is not a MESSAGES row.
            Controller.Thrift._unreadclients.Remove(user.key);
            foreach (Msg msg in messages)
                if (MsgType.message == msg.msgtype && 1 == msg.incoming && 1 == msg.unread)
                {
                    foreach (long id in msg._ids)
                        Controller.Thrift.MarkReadMessage(id);
                    msg.unread = 0;
                }
        }
        void Send_click(object sender, RoutedEventArgs e)
        {
            Controller.Thrift.SendMessage(_user.key, textBox.Text);
            textBox.Text = "";
        }
        void msg_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A double-click on a file notice asks for the file; it is offered for saving when it
            // has arrived.
            Msg msg = (Msg)((FrameworkElement)sender).DataContext;
            if (e.ClickCount >= 2 && MsgType.file == msg.msgtype)
                Controller.Thrift.RequestFile(msg.id);
        }
        void DeleteMsg_click(object sender, RoutedEventArgs e)
        {
            // The server's delete updates take the message out of the list.
            Msg msg = (Msg)((FrameworkElement)sender).DataContext;
            if (MsgType.message == msg.msgtype)
                foreach (long id in msg._ids)
                    Controller.Thrift.DeleteMessage(id);
        }
    }

    /// <summary>
    /// Orders a conversation. Rows of the same message key compare equal, so the blocks of one text
    /// merge through SetMessage; other rows go by time, then by key.
    /// </summary>
    public class MsgComparer : IComparer<ChatWindow.Msg>
    {
        public int Compare(ChatWindow.Msg x, ChatWindow.Msg y)
        {
            if (x.message == y.message)
                return 0;
            int res = x.datetime.CompareTo(y.datetime);
            if (0 != res)
                return res;
            return x.message.CompareTo(y.message);
        }
    }
}
