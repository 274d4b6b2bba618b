/*
 * Keeps a local copy of a chat server's MESSAGES, CLIENTS_LIST and FILES_INFO tables over a Thrift
 * binary socket, and sends messages and files through it. initThrift builds empty maps, connects
 * and subscribes; getUpdates must then be called repeatedly, and it routes each change by table
 * name to processupdate_ and processclear_ handlers that keep the shared maps in step and refresh
 * any open chat window. File upload has two phases: SendFile inserts a FILES_INFO row and records
 * the local path, and when that row arrives through getUpdates the body is inserted as FILES rows.
 * Downloads run the other way: RequestFile asks for FILES history, and getHistory collects the
 * blocks until an end row opens a save dialog. Every server call runs on the thread pool and is
 * waited for, and most unexpected failures are logged as fatal and close the main window.
 */
namespace QuabeDor {
    using Thrift.Transport;
    using Thrift.Protocol;
    using System;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Globalization;
    using System.Threading.Tasks;
    using System.Windows;
    using static QuabeDor.ChatWindow;

    public class ThriftController {
        /// <summary>
        /// Transport, protocol and client are chained in initThrift; later code uses only the
        /// client.
        /// </summary>
        private TTransport transport;
        private TProtocol proto;
        private NiProExtProto_Tables.Client client;
        /// <summary>
        /// Conversations keyed by the other party's id, or by -1 for the broadcast entry. Each is
        /// sorted by MsgComparer, which also decides what counts as a duplicate key.
        /// </summary>
        public Dictionary<long, SortedList<ChatWindow.Msg, ChatWindow.Msg>> _messages;
        /// <summary>
        /// Every MESSAGES and FILES_INFO row by row id; deletions look the Msg up here to find
        /// which conversation list to remove it from.
        /// </summary>
        public Dictionary<long, ChatWindow.Msg> _messagesbyid;
        /// <summary>
        /// FILES_INFO row id to file name; processhist_FILES reads it to prefill the save dialog,
        /// so the name must be known before a download completes.
        /// </summary>
        public Dictionary<long, string> _filesbyid;
        /// <summary>
        /// Message key (field 3 of a MESSAGES row) to the first row id seen with that key; for file
        /// rows the key and the id are the same.
        /// </summary>
        public Dictionary<long, long> _idbymessagesid;
        /// <summary>
        /// Conversation keys with unseen rows while no chat window is open for them.
        /// </summary>
        public HashSet<long> _unreadclients;
        /// <summary>
        /// Known clients by id; after init or a clear it holds the -1 entry, and this client's own
        /// id is never added.
        /// </summary>
        public Dictionary<long, string> _clients;
        /// <summary>
        /// Downloads being assembled, keyed by the Deleted_id of their FILES history rows.
        /// </summary>
        public Dictionary<int, DownloadingFile> _downloadingfiles;
        /// <summary>
        /// Pending uploads by bare file name: Key is the recipient id, Value the local path, so
        /// only one upload per name can wait at a time.
        /// </summary>
        public Dictionary<string, KeyValuePair<int,string>> _uploadingfiles;
        /// <summary>
        /// This client's id from GetCurrentClient; it is -1 after the client list is cleared, until
        /// ReloadClient runs.
        /// </summary>
        public long _clientid;

        public ThriftController()
        {
            initThrift();
        }

        /// <summary>
        /// Reassigns every map, so calling it again drops all cached state before reconnecting.
        /// </summary>
        public void initThrift() {
            try {
                _messages    = new Dictionary<long, SortedList<Msg, Msg>>();
                _messagesbyid = new Dictionary<long, Msg>();
                _filesbyid = new Dictionary<long, string>();
                _unreadclients = new HashSet<long>();
                _idbymessagesid = new Dictionary<long, long>();
                _clients = new Dictionary<long, string>();
                _clients.Add(-1, "Всем");
                _downloadingfiles = new Dictionary<int, DownloadingFile>();
                _uploadingfiles = new Dictionary<string, KeyValuePair<int,string>>();
                // The default port 9090 is replaced by the argument after -port or /port, and if
                // the flag appears several times, the last one wins. A flag with no following
                // argument is ignored, and a non-numeric value throws into the fatal handler; for
                // example, -port 9191 connects to 9191.
                var port = 9090;
                var list = Environment.GetCommandLineArgs();
                var ind = 0;
                foreach (var arg in list) {
                    if (arg == "-port" || arg == "/port")
                    {
                        if (list.Length > ind + 1)
                        {
                            port = Convert.ToInt32(list.ElementAt(ind + 1));
                        }
                    }
                    ind++;
                }
                // The socket transport connects as it is made.
                transport = new Thrift.Transport.Client.TSocketTransport("localhost", port, new Thrift.TConfiguration());
                proto = new TBinaryProtocol(transport);
                client = new NiProExtProto_Tables.Client(proto);
                // Only these four tables arrive through getUpdates. FILES rows are fetched
                // separately through RequestHistory and getHistory. Every call runs on the thread
                // pool and is waited for there: a bare wait on the UI thread would hang, since the
                // awaits inside Thrift resume on that thread.
                Task.Run(() => client.Subscribe("CLIENTS_LIST")).Wait();
                Task.Run(() => client.Subscribe("ACTIVITY")).Wait();
                Task.Run(() => client.Subscribe("MESSAGES")).Wait();
                Task.Run(() => client.Subscribe("FILES_INFO")).Wait();
                // _clientid must be set before any update is handled, since MsgFromFilesInfoFields
                // compares both ends of a file row against it.
                _clientid = Task.Run(() => client.GetCurrentClient()).Result;
            } catch (Exception e) {
                // A setup failure is logged as fatal and the main window closed; the maps created
                // before the failure remain.
                Controller.WriteException(e, true);
                if (Application.Current.MainWindow != null) {
                    Application.Current.MainWindow.Close();
                }
            }
        }
        /// <summary>
        /// Unknown ids, including this client's own id, which _clients never holds, give an empty
        /// string.
        /// </summary>
        public string TranslateClient(long id)
        {
            if (_clients.ContainsKey(id))
            {
                return _clients[id];
            }
            return "";
        }
        /// <summary>
        /// Parses a MESSAGES row: 0 id, 1 idclient, 2 idfrom, 3 message key, 4 time, 5 block
        /// number, 6 block count, 7 text, 8 incoming flag, 9 date, 10 unread flag. A short list
        /// throws ArgumentOutOfRangeException and a non-numeric field throws FormatException.
        /// </summary>
        public Msg MsgFromMessagesFields(List<String> fields)
        {
            Msg msg = new Msg();

            msg.msgtype= MsgType.message;
            msg.id = Convert.ToInt64(fields[0]);
            // Each new Msg starts with a one-element id list and a block map holding only this
            // row.
            msg._ids = new List<long>();
            msg._ids.Add(msg.id);
            msg.idclient = Convert.ToInt64(fields[1]);
            msg.idfrom = Convert.ToInt64(fields[2]);
            msg.message = Convert.ToInt64(fields[3]);
            msg.time = fields[4];
            msg.blocknum = Convert.ToInt32(fields[5]);
            msg.blockquantity = Convert.ToInt32(fields[6]);
            msg.text = fields[7];
            // The text is encoded to bytes with Encoding.Default, converted to code page 1251 and
            // decoded from it; GetEncoding throws if that code page is not available to the
            // runtime.
            var win1251 = Encoding.GetEncoding(1251);
            var Def = Encoding.Default;
            var bytes = Def.GetBytes(msg.text);
            var winres = Encoding.Convert(Def, win1251, bytes);
            msg.text = win1251.GetString(winres);
            msg._blocks = new Dictionary<int, string>();
            msg._blocks.Add(msg.blocknum, msg.text);
            msg.incoming = Convert.ToInt32(fields[8]);
            msg.date = fields[9];
            msg.unread = Convert.ToInt32(fields[10]);
            if (1 == msg.incoming)
            {
                msg.img = "/QuabeDor;component/Resources/out.png";
            }
            else
            {
                msg.img = "/QuabeDor;component/Resources/in.png";
            }
            // Date and time are joined and read with the de-DE culture, which puts day before
            // month, as in the dd.MM.yy and HH:mm:ss strings SendFile writes. A value that cannot
            // be parsed falls back to FromFileTime(0) instead of failing the row.
            try {
                msg.datetime = DateTime.Parse(msg.date + " " + msg.time, new CultureInfo("de-DE"));
            }
            catch (Exception)
            {
                msg.datetime = DateTime.FromFileTime(0);
            }
            return msg;
        }
        /// <summary>
        /// Parses a FILES_INFO row: 0 id, 1 sender, 2 recipient, 3 file name, 7 time, 8 date. The
        /// row id also serves as the message key, and the whole entry is a single block.
        /// </summary>
        public Msg MsgFromFilesInfoFields(List<String> fields)
        {
            ChatWindow.Msg msg = new Msg();
            msg.msgtype = MsgType.file;
            msg.id = Convert.ToInt64(fields[0]);
            msg._ids = new List<long>();
            msg._ids.Add(msg.id);
            msg.idfrom = Convert.ToInt64(fields[1]);
            msg.idclient = Convert.ToInt64(fields[2]);
            msg.message = msg.id;
            msg.time = fields[7];
            msg.date = fields[8];
            msg.blocknum = 1;
            msg.blockquantity = 1;
            var sb = new StringBuilder();
            // Direction is judged against the client id read through Controller.Thrift. A row
            // where this client is neither sender nor recipient throws ApplicationException, which
            // processupdate_FILES_INFO catches to drop the row.
            if (msg.idfrom == Controller.Thrift._clientid)
            {
                msg.incoming = 0;
            }
            else if (msg.idclient == Controller.Thrift._clientid)
            {
                msg.incoming = 1;
            }
            else
            {
                throw new ApplicationException();
            }
            if (1 == msg.incoming)
            {
                sb.Append("Принят");
            }
            else
            {
                sb.Append("Отправлен");
            }
            // The text is a fixed direction word followed by the file name from field 3.
            sb.AppendFormat(" файл {0}", fields[3]);
            msg.text = sb.ToString();
            msg._blocks = new Dictionary<int, string>();
            msg._blocks.Add(msg.blocknum, msg.text);
            // File rows are always created unread.
            msg.unread = 1;
            if (1 == msg.incoming)
            {
                msg.img = "/QuabeDor;component/Resources/out.png";
            }
            else
            {
                msg.img = "/QuabeDor;component/Resources/in.png";
            }
            try {
                msg.datetime = DateTime.Parse(msg.date + " " + msg.time, new CultureInfo("de-DE"));
            }
            catch (Exception)
            {
                msg.datetime = DateTime.FromFileTime(0);
            }
            return msg;
        }
        /// <summary>
        /// Applies one MESSAGES change. A non-zero Deleted_id removes that row from the id, key and
        /// conversation maps and leaves _unreadclients as it is. Any other row is parsed, indexed
        /// and merged into the conversation keyed by its idfrom.
        /// </summary>
        protected void processupdate_MESSAGES(TableUpdate upd)
        {
            if (upd.Deleted_id != 0) {
                // A Deleted_id that is not known locally has no effect, so a repeated delete
                // changes nothing.
                if (_messagesbyid.ContainsKey(upd.Deleted_id)) {
                    var msg = _messagesbyid[upd.Deleted_id];
                    _messagesbyid.Remove(upd.Deleted_id);
                    _messages[msg.idfrom].Remove(msg);
                    _idbymessagesid.Remove(msg.message);
                }
            } else {
                var msg = this.MsgFromMessagesFields(upd.Fields);
                // A row already known by id keeps its first Msg in _messagesbyid but still goes
                // through the merge below.
                if (!_messagesbyid.ContainsKey(msg.id))
                {
                    _messagesbyid.Add(msg.id, msg);
                }
                // The balloon appears for every unread row, before the code checks whether its
                // chat window is open.
                if (1 == msg.unread) {
                    Controller.Windows.GetMainWindow().ShowCustomBalloon(msg);
                }
                if (!_idbymessagesid.ContainsKey(msg.message))
                {
                    _idbymessagesid.Add(msg.message, msg.id);
                }
                if (_messages.ContainsKey(msg.idfrom))
                {
                    // SortedList equality comes from MsgComparer. A row the comparer considers
                    // equal merges into the existing entry, e.g. another block of the same
                    // multi-block text.
                    if (_messages[msg.idfrom].ContainsKey(msg))
                    {
                        _messages[msg.idfrom][msg].SetMessage(msg);
                    } else {
                        _messages[msg.idfrom].Add(msg, msg);
                    }
                }
                else
                {
                    var sl = new SortedList<ChatWindow.Msg, ChatWindow.Msg>(new MsgComparer());
                    sl.Add(msg, msg);
                    _messages.Add(msg.idfrom, sl);
                }
                // With the sender's window open, the row counts as seen: the sender leaves
                // _unreadclients, and MarkReadMessage sends unread 0 for this row id. With no
                // window open, an unread row marks the sender as unread.
                var w = Controller.Windows.GetChatWindow(msg.idfrom);
                if (w != null)
                {
                    if (1 == msg.unread)
                    {
                        if (_unreadclients.Contains(msg.idfrom))
                        {
                            _unreadclients.Remove(msg.idfrom);
                        }
                        this.MarkReadMessage(msg.id);
                    }
                    // Refresh re-reads the bound items, then the last item is scrolled into view.
                    w.listBox1.Items.Refresh();
                    w.listBox1.ScrollIntoView(w.listBox1.Items[w.listBox1.Items.Count - 1]);
                }
                else
                {
                    if (!_unreadclients.Contains(msg.idfrom) && 1 == msg.unread)
                    {
                        _unreadclients.Add(msg.idfrom);
                    }
                }
            }
        }
        /// <summary>
        /// Adds a client from field 1 (id) and field 2 (name). This client and ids already known
        /// are skipped, so a known id keeps the first name it arrived with.
        /// </summary>
        protected void processupdate_CLIENTS_LIST(TableUpdate upd)
        {
            var idclient = Convert.ToInt64(upd.Fields[1]);
            if (_clientid != idclient &&
                !_clients.ContainsKey(idclient))
            {
                _clients.Add(idclient, upd.Fields[2]);
            }
        }
        /// <summary>
        /// Applies one FILES_INFO row. If this client sent it and its name is pending in
        /// _uploadingfiles, the file body is uploaded first; after that the row is indexed like a
        /// message under the other party's id.
        /// </summary>
        protected void processupdate_FILES_INFO(TableUpdate upd)
        {
            try
            {
                var msg = this.MsgFromFilesInfoFields(upd.Fields);
                if (msg.idfrom == _clientid)
                {
                    string fname = upd.Fields[3];
                    if (_uploadingfiles.ContainsKey(fname))
                    {
                        //запись в базу
                        var fcont = System.IO.File.ReadAllBytes(_uploadingfiles[fname].Value);
                        long numblock = 1;
                        int start = 0;
                        // The do-while makes an empty file still send one row with five null
                        // slots. For example, a 2000-byte file gives row 1 with bytes 0 to 944,
                        // row 2 with bytes 945 to 1889, and row 3 with the last 110 bytes in its
                        // first slot.
                        do
                        {
                            var f_up = new TableUpdate();
                            f_up.TableName = "FILES";
                            f_up.Fields = new List<string>();
                            f_up.Fields.Add("<null>");
                            f_up.Fields.Add(Convert.ToString(_uploadingfiles[fname].Key));
                            f_up.Fields.Add(upd.Fields[0]);
                            f_up.Fields.Add(Convert.ToString(numblock++));
                            for (int i = 0; i < 5; i++)
                            {
                                if (start < fcont.Length)
                                {
                                    // 189 is a multiple of 3, so a full slot encodes to exactly
                                    // 252 Base64 characters with no padding; only the file's last
                                    // slot can be shorter.
                                    var len = start + 189 <= fcont.Length ? 189 : fcont.Length - start;
                                    var fcont_b64 = Convert.ToBase64String(fcont, start, len);
                                    start += len;
                                    f_up.Fields.Add(fcont_b64);
                                }
                                else
                                {
                                    f_up.Fields.Add("<null>");
                                }
                            }
                            // Each insert is waited for, so blocks are sent in numbering order.
                            Task.Run(() => client.Insert(f_up)).Wait();
                        } while (start < fcont.Length);
                        // After the last block, a FILES_INFO row with this id, 0 in field 9 and
                        // the null placeholder in the other 16 fields is inserted. The pending
                        // entry is then removed, so a later row with the same name does not upload
                        // again.
                        var fl_hs = new TableUpdate();
                        fl_hs.TableName = "FILES_INFO";
                        fl_hs.Fields = new List<string>();
                        fl_hs.Fields.Add(upd.Fields[0]);
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("0");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        fl_hs.Fields.Add("<null>");
                        Task.Run(() => client.Insert(fl_hs)).Wait();
                        _uploadingfiles.Remove(fname);
                    }
                }

                // The file name is stored by row id for the later save dialog; the first name seen
                // for an id is kept.
                if (!_filesbyid.ContainsKey(msg.id))
                {
                    _filesbyid.Add(msg.id, upd.Fields[3]);
                }
                if (!_messagesbyid.ContainsKey(msg.id))
                {
                    _messagesbyid.Add(msg.id, msg);
                }
                // Unlike MESSAGES, only incoming file rows show a balloon.
                if (1 == msg.unread && 1 == msg.incoming)
                {
                    Controller.Windows.GetMainWindow().ShowCustomBalloon(msg);
                }
                if (!_idbymessagesid.ContainsKey(msg.message))
                {
                    _idbymessagesid.Add(msg.message, msg.id);
                }
                // The conversation key is the other party: the recipient for files this client
                // sent, and the sender otherwise.
                var idsnd = (msg.idfrom == _clientid) ? msg.idclient : msg.idfrom;
                if (_messages.ContainsKey(idsnd))
                {
                    // Unlike MESSAGES, an entry that is already present is left untouched rather
                    // than merged.
                    if (!_messages[idsnd].ContainsKey(msg))
                    {
                        _messages[idsnd].Add(msg, msg);
                    }
                }
                else
                {
                    var sl = new SortedList<ChatWindow.Msg, ChatWindow.Msg>(new MsgComparer());
                    sl.Add(msg, msg);
                    _messages.Add(idsnd, sl);
                }
                // The window and unread bookkeeping use the same key. For outgoing files this marks
                // the recipient as unread.
                var w = Controller.Windows.GetChatWindow(idsnd);
                if (w != null)
                {
                    // unread is always 1 here, so an open window always clears the party's unread
                    // mark.
                    if (1 == msg.unread && _unreadclients.Contains(idsnd))
                    {
                       _unreadclients.Remove(idsnd);
                    }
                    w.listBox1.Items.Refresh();
                    w.listBox1.ScrollIntoView(w.listBox1.Items[w.listBox1.Items.Count - 1]);

                }
                else
                {
                    if (!_unreadclients.Contains(idsnd))
                    {
                        _unreadclients.Add(idsnd);
                    }
                }
            }
            catch (ApplicationException) { }
        }
        /// <summary>
        /// Runs when the server resets MESSAGES (Deleted_id -1). It also empties _unreadclients,
        /// which FILES_INFO rows feed too, and leaves _filesbyid alone. Lists already handed out by
        /// getMessages are dropped from the map rather than emptied, so later rows go into new
        /// lists.
        /// </summary>
        protected void processclear_MESSAGES()
        {
            _messagesbyid.Clear();
            _messages.Clear();
            _idbymessagesid.Clear();
            _unreadclients.Clear();
        }
        /// <summary>
        /// Leaves only the -1 entry and forgets this client's id; until ReloadClient runs, file
        /// rows no longer match _clientid in MsgFromFilesInfoFields.
        /// </summary>
        protected void processclear_CLIENTS_LIST()
        {
            _clients.Clear();
            _clients.Add(-1, "Всем");
            _clientid = -1;
        }
        /// <summary>
        /// Drops pending uploads and known file names; file entries already in the conversation
        /// lists stay.
        /// </summary>
        protected void processclear_FILES_INFO()
        {

            _uploadingfiles.Clear();
            _filesbyid.Clear();
        }
        /// <summary>
        /// Collects FILES history rows into per-id downloads. A row with no fields ends a download:
        /// its blocks are written in ascending block number to a file picked in a save dialog. Any
        /// other row adds one block, with the file id in field 2, the block number in field 3 and
        /// Base64 slots in fields 4 to 8.
        /// </summary>
        protected void processhist_FILES(TableUpdate upd)
        {
            if (upd.Fields.Count == 0) {
                // An end row for an id with no collected blocks does nothing.
                if (_downloadingfiles.ContainsKey((int)upd.Deleted_id))
                {
                    var df = _downloadingfiles[(int)upd.Deleted_id];
                    var sd = new Microsoft.Win32.SaveFileDialog();
                    sd.Title = "Сохранить полученный файл";
                    // The download's file id must be in _filesbyid, or the lookup throws.
                    sd.FileName = _filesbyid[df._fileid];
                    // ShowDialog returns a nullable bool, so only an explicit confirm writes the
                    // file; in both cases the entry stays in _downloadingfiles.
                    if (true == sd.ShowDialog())
                    {
                        var fstr = System.IO.File.Create(sd.FileName);
                        // SortedList enumerates by block number, so blocks that arrived out of
                        // order are still written in sequence.
                        foreach (var blk in df._blocks)
                        {
                            fstr.Write(blk.Value.ToArray(), 0, blk.Value.Count);
                        }
                        fstr.Close();
                    }
                }
            } else {
                // Field 2 gives the file id; only the first row for a Deleted_id sets _fileid.
                int fileid = Convert.ToInt32(upd.Fields[2]);
                if (!_downloadingfiles.ContainsKey((int)upd.Deleted_id))
                {
                    var df = new DownloadingFile();
                    df._fileid = fileid;
                    df._blocks = new SortedList<int, List<byte>>();
                    // Slots are inserted at the front from 8 down to 4, so the bytes end up in the
                    // order 4, 5, 6, 7, 8; empty slots are skipped.
                    var la = new List<byte>();
                    if (upd.Fields[8].Length > 0)
                        la.InsertRange(0, Convert.FromBase64String(upd.Fields[8]));
                    if (upd.Fields[7].Length > 0)
                        la.InsertRange(0, Convert.FromBase64String(upd.Fields[7]));
                    if (upd.Fields[6].Length > 0)
                        la.InsertRange(0, Convert.FromBase64String(upd.Fields[6]));
                    if (upd.Fields[5].Length > 0)
                        la.InsertRange(0, Convert.FromBase64String(upd.Fields[5]));
                    if (upd.Fields[4].Length > 0)
                        la.InsertRange(0, Convert.FromBase64String(upd.Fields[4]));
                    // A repeated block number for the same id makes SortedList.Add throw.
                    df._blocks.Add(Convert.ToInt32(upd.Fields[3]), la);
                    _downloadingfiles.Add((int)upd.Deleted_id, df);
                }
                else
                {
                    var la = new List<byte>();
                    if (upd.Fields[8].Length > 0)
                        la.InsertRange(0, Convert.FromBase64String(upd.Fields[8]));
                    if (upd.Fields[7].Length > 0)
                        la.InsertRange(0, Convert.FromBase64String(upd.Fields[7]));
                    if (upd.Fields[6].Length > 0)
                        la.InsertRange(0, Convert.FromBase64String(upd.Fields[6]));
                    if (upd.Fields[5].Length > 0)
                        la.InsertRange(0, Convert.FromBase64String(upd.Fields[5]));
                    if (upd.Fields[4].Length > 0)
                        la.InsertRange(0, Convert.FromBase64String(upd.Fields[4]));
                    _downloadingfiles[(int)upd.Deleted_id]._blocks.Add(Convert.ToInt32(upd.Fields[3]), la);
                }
            }
        }
        /// <summary>
        /// Pulls one batch of subscribed changes and applies them in order. Deleted_id -1 clears a
        /// table, and CLIENTS_LIST rows apply only when Deleted_id is 0, so client removals are
        /// ignored. If handling fails partway, the rows before the failure stay applied and the
        /// batch is still returned.
        /// </summary>
        public TableUpdates getUpdates()
        {
            TableUpdates res = new TableUpdates();
            try { 
                res    = Task.Run(() => client.GetUpdates()).Result;
                foreach (var upd in res.Updates) {
                    if (upd.TableName == "MESSAGES")
                    {
                        if (-1 == upd.Deleted_id)
                        {
                            this.processclear_MESSAGES();
                        }
                        else
                        {
                            this.processupdate_MESSAGES(upd);
                        }

                    } else if (upd.TableName == "CLIENTS_LIST")
                    {
                        if (-1 == upd.Deleted_id)
                        {
                            this.processclear_CLIENTS_LIST();
                        }
                        else if (0 == upd.Deleted_id)
                        {
                            this.processupdate_CLIENTS_LIST(upd);
                        }
                        

                    } else if (upd.TableName == "FILES_INFO")
                    {
                        if (-1 == upd.Deleted_id)
                        {
                            this.processclear_FILES_INFO();
                        }
                        else
                        {
                            this.processupdate_FILES_INFO(upd);
                        }
                    }
                }
            } catch (Exception e) {
                // Any handler exception other than the ApplicationException dropped inside
                // FILES_INFO handling ends up here as fatal.
                Controller.WriteException(e, true);
                if (Application.Current.MainWindow != null) {
                    Application.Current.MainWindow.Close();
                }
            }
            return res;
        }
        /// <summary>
        /// Pulls the rows requested through RequestHistory. Only FILES rows are handled, and each
        /// one's block number (field 3) is written to Trace first.
        /// </summary>
        public TableUpdates getHistory()
        {
            TableUpdates res = new TableUpdates();
            try {
                res = Task.Run(() => client.GetHistory()).Result;
                foreach (var upd in res.Updates)
                {
                    if (upd.TableName == "FILES")
                    {
                        if (upd.Fields.Count > 3)
                        {
                            Trace.TraceInformation(upd.Fields[3] + "\n");
                        }
                        processhist_FILES(upd);
                    }
                }
            } catch (Exception e) {
                Controller.WriteException(e, true);
                if (Application.Current.MainWindow != null) {
                    Application.Current.MainWindow.Close();
                }
            }
            return res;
        }
        /// <summary>
        /// Creates the conversation on first request, so the returned list is the same instance
        /// that later updates add to, until a MESSAGES clear replaces the map entries.
        /// </summary>
        public SortedList<Msg, Msg> getMessages(long ClientId) {
            if (!_messages.ContainsKey(ClientId))
            {
                _messages.Add(ClientId, new SortedList<Msg,Msg>(new MsgComparer()));
            }
            return _messages[ClientId];
        }
        /// <summary>
        /// Sends Text to one client, or with -1 to every known client except itself, one recursive
        /// call each, stopping at the first failure. The text is cut into 255-character blocks,
        /// each inserted as a MESSAGES row with recipient in field 1, the shared key in field 3,
        /// block number in 5, block count in 6 and text in 7. For example, 600 characters give
        /// (600+254)/255 = 3 blocks of 255, 255 and 90.
        /// </summary>
        public bool SendMessage(long ClientId, string Text) {
            try {
                if (-1 == ClientId)
                {
                    foreach (var c in _clients)
                    {
                        if (this._clientid != c.Key  && -1 != c.Key && !this.SendMessage(c.Key, Text))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                TableUpdate m = new TableUpdate();
                m.TableName = "MESSAGES";
                int block = 1;
                // Empty Text gives 0 blocks, the loop does not run and true is returned; a
                // broadcast with no other clients also returns true.
                int blockquantity = (Text.Length + 254) / 255;
                // All blocks of one text share one message key, read once before the loop.
                string key = Convert.ToString(DateTime.Now.Ticks);
                string TextPart = Text;
                while (TextPart.Length > 0) {
                    m.Fields = new List<string>();
                    m.Fields.Add("<null>");
                    m.Fields.Add(Convert.ToString(ClientId));
                    m.Fields.Add("<null>");
                    m.Fields.Add(key);
                    m.Fields.Add("<null>");
                    m.Fields.Add(Convert.ToString(block));
                    m.Fields.Add(Convert.ToString(blockquantity));
                    m.Fields.Add(TextPart.Substring(0, Math.Min(TextPart.Length, 255)));
                    m.Fields.Add("<null>");
                    m.Fields.Add("<null>");
                    m.Fields.Add("<null>");
                    TextPart = TextPart.Substring(Math.Min(TextPart.Length, 255), Math.Max(0, TextPart.Length - 255));
                    block++;
                    // m is reused and its Fields replaced on each pass, so the insert must finish
                    // before the next pass starts; a false result stops the loop and the remaining
                    // blocks are not sent.
                    if (!Task.Run(() => client.Insert(m)).Result)
                    {
                        return false;
                    }
                }
            } catch (Exception e) {
                Controller.WriteException(e, true);
                if (Application.Current.MainWindow != null) {
                    Application.Current.MainWindow.Close();
                }
                return false;
            }
                return true;
        }
        /// <summary>
        /// Leaves the local maps unchanged; they change only when getUpdates delivers a row with
        /// this Deleted_id.
        /// </summary>
        public bool DeleteMessage(long Id)
        {
            bool b = false;
            try {
                b = Task.Run(() => client.Delete("MESSAGES", Id)).Result;
            } catch (Exception e) {
                Controller.WriteException(e, true);
                if (Application.Current.MainWindow != null) {
                    Application.Current.MainWindow.Close();
                }
            }
            return b;
        }
        /// <summary>
        /// Inserts a row holding only the id in field 0 and 0 in field 10, the field
        /// MsgFromMessagesFields reads as unread; every other field is the null placeholder.
        /// </summary>
        public bool MarkReadMessage(long Id)
        {
            bool b = false;
            try {
                TableUpdate m = new TableUpdate();
                m.TableName = "MESSAGES";
                m.Fields    = new List<string>();
                m.Fields.Add(Convert.ToString(Id));
                m.Fields.Add("<null>");
                m.Fields.Add("<null>");
                m.Fields.Add("<null>");
                m.Fields.Add("<null>");
                m.Fields.Add("<null>");
                m.Fields.Add("<null>");
                m.Fields.Add("<null>");
                m.Fields.Add("<null>");
                m.Fields.Add("<null>");
                m.Fields.Add("0");
                b = Task.Run(() => client.Insert(m)).Result;
            } catch (Exception e) {
                Controller.WriteException(e, true);
                if (Application.Current.MainWindow != null) {
                    Application.Current.MainWindow.Close();
                }
            }
            return b;
        }
        /// <summary>
        /// Announces a file with an 18-field FILES_INFO row: recipient in field 2, bare name in 3,
        /// length in bytes in 4, creation time as HH:mm:ss and dd.MM.yy in 5 and 6, and a fixed
        /// value in 15. Only a true result records the upload, and processupdate_FILES_INFO sends
        /// the body later.
        /// </summary>
        public bool SendFile(long ClientId, string FileName) {
            bool b = false;
            try {
                System.IO.FileInfo fi = new System.IO.FileInfo(FileName);
                TableUpdate t = new TableUpdate();
                t.TableName = "FILES_INFO";
                t.Fields    = new List<string>();
                t.Fields.Add("<null>");
                t.Fields.Add("<null>");
                t.Fields.Add(Convert.ToString(ClientId));
                t.Fields.Add(fi.Name);
                t.Fields.Add(Convert.ToString(fi.Length));
                t.Fields.Add(fi.CreationTime.ToString("HH:mm:ss"));
                t.Fields.Add(fi.CreationTime.ToString("dd.MM.yy"));
                t.Fields.Add("<null>");
                t.Fields.Add("<null>");
                t.Fields.Add("<null>");
                t.Fields.Add("<null>");
                t.Fields.Add("<null>");
                t.Fields.Add("<null>");
                t.Fields.Add("<null>");
                t.Fields.Add("<null>");
                t.Fields.Add("164");
                t.Fields.Add("<null>");
                t.Fields.Add("<null>");
                b = Task.Run(() => client.Insert(t)).Result;
                if (b)
                {
                    // The recipient id is narrowed to int, and the name without its directory is
                    // the key processupdate_FILES_INFO matches against field 3.
                    _uploadingfiles.Add(fi.Name, new KeyValuePair<int, string>((int)ClientId, FileName));
                }
            } catch (UnauthorizedAccessException e) {
                // File and path errors are logged without closing the window; the last handler
                // treats any other failure as fatal.
                Controller.WriteException(e, false);
            } catch (ArgumentException e) {
                Controller.WriteException(e, false);
            } catch (System.IO.IOException e) {
                Controller.WriteException(e, false);
            } catch (NotSupportedException e) {
                Controller.WriteException(e, false);
            } catch (Exception e) {
                Controller.WriteException(e, true);
                if (Application.Current.MainWindow != null) {
                    Application.Current.MainWindow.Close();
                }
            }
            return b;
        }
        /// <summary>
        /// Asks for FILES history rows whose field 2 equals FileId, which is the FILES_INFO id that
        /// uploads write there; a later getHistory call applies those rows.
        /// </summary>
        public void RequestFile(long FileId)
        {
            Filters fl = new Filters();
            Filter f        = new Filter();
            f.Field         = 2;
            f.Condition     = "=";
            f.Value         = FileId.ToString();
			fl.Filters_		= new List<Filter>();
            fl.Filters_.Add(f);
            try {
				Task.Run(() => client.RequestHistory("FILES", fl)).Wait();
			} catch (Exception e) {
                Controller.WriteException(e, true);
                if (Application.Current.MainWindow != null) {
                    Application.Current.MainWindow.Close();
                }
            }
        }
        /// <summary>
        /// Fetches this client's id again, which is needed after processclear_CLIENTS_LIST sets it
        /// to -1. It has no handler, so a failure reaches the caller as an AggregateException from
        /// Result.
        /// </summary>
        public void ReloadClient()
        {
            _clientid = Task.Run(() => client.GetCurrentClient()).Result;
        }
    }
}
