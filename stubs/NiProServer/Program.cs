// A stand-in for the NiProExtProto_Tables service, which is not part of this repository: it keeps
// the service's tables in memory and serves the client's calls over Thrift's binary protocol.
// Each PORT=NAME argument is one client, listened for on the loopback at PORT:
//     dotnet run --project stubs/NiProServer -- 9090=Анна 9091=Борис
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using QuabeDor;
using Thrift;
using Thrift.Protocol;
using Thrift.Transport.Client;

namespace NiProServer
{
    /// <summary>
    /// The tables, each a map of row id to its fields, and the connections that follow them. Row
    /// ids are unique across all tables. Every member is used under the lock of this object.
    /// </summary>
    class Tables
    {
        private long _nextid = 1;
        public Dictionary<string, SortedDictionary<long, List<string>>> _rows = new Dictionary<string, SortedDictionary<long, List<string>>>();
        public List<Connection> _connections = new List<Connection>();

        public SortedDictionary<long, List<string>> Table(string name)
        {
            if (!_rows.ContainsKey(name))
                _rows.Add(name, new SortedDictionary<long, List<string>>());
            return _rows[name];
        }
        /// <summary>
        /// Stores a new row under a new id, "&lt;null&gt;" fields as empty, and sends it out.
        /// </summary>
        public List<string> Add(string table, List<string> fields)
        {
            var row = fields.Select(f => f == "<null>" ? "" : f).ToList();
            row[0] = Convert.ToString(_nextid++);
            Table(table).Add(Convert.ToInt64(row[0]), row);
            Publish(table, row, 0);
            return row;
        }
        public bool Remove(string table, long id)
        {
            List<string> row;
            if (!Table(table).TryGetValue(id, out row))
                return false;
            Table(table).Remove(id);
            Publish(table, row, id);
            return true;
        }
        /// <summary>
        /// An insert (deletedid 0, the row) or a delete (the row's id, no fields) for every
        /// connection that follows the table.
        /// </summary>
        public void Publish(string table, List<string> row, long deletedid)
        {
            foreach (var c in _connections)
                c.Send(table, row, deletedid);
        }
    }

    /// <summary>
    /// One client's connection: its subscriptions and its queues of updates and history.
    /// </summary>
    class Connection : NiProExtProto_Tables.IAsync
    {
        private Tables _tables;
        private long _client;
        private HashSet<string> _subscribed = new HashSet<string>();
        private List<TableUpdate> _updates = new List<TableUpdate>();
        private List<TableUpdate> _history = new List<TableUpdate>();
        private static long _requests = 0;

        public Connection(Tables tables, long client)
        {
            _tables = tables;
            _client = client;
        }
        public static TableUpdate Update(string table, List<string> fields, long deletedid)
        {
            return new TableUpdate() { TableName = table, Fields = new List<string>(fields), Deleted_id = deletedid };
        }
        /// <summary>
        /// Of MESSAGES, a connection sees only the rows of its own client.
        /// </summary>
        public void Send(string table, List<string> row, long deletedid)
        {
            if (!_subscribed.Contains(table) || (table == "MESSAGES" && row[1] != Convert.ToString(_client)))
                return;
            _updates.Add(Update(table, 0 == deletedid ? row : new List<string>(), deletedid));
        }
        public Task Subscribe(string tableName, CancellationToken cancellationToken = default)
        {
            lock (_tables)
            {
                _subscribed.Add(tableName);
                foreach (var row in _tables.Table(tableName).Values)
                    Send(tableName, row, 0);
            }
            return Task.CompletedTask;
        }
        public Task<long> GetCurrentClient(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(_client);
        }
        public Task<TableUpdates> GetUpdates(CancellationToken cancellationToken = default)
        {
            lock (_tables)
            {
                var res = new TableUpdates() { Updates = _updates };
                _updates = new List<TableUpdate>();
                return Task.FromResult(res);
            }
        }
        public Task<TableUpdates> GetHistory(CancellationToken cancellationToken = default)
        {
            lock (_tables)
            {
                var res = new TableUpdates() { Updates = _history };
                _history = new List<TableUpdate>();
                return Task.FromResult(res);
            }
        }
        /// <summary>
        /// Fields[0] "&lt;null&gt;" makes a new row; any other id updates the given columns of that
        /// row without sending it out again.
        /// </summary>
        public Task<bool> Insert(TableUpdate update, CancellationToken cancellationToken = default)
        {
            lock (_tables)
            {
                var f = update.Fields;
                if (f[0] != "<null>")
                {
                    List<string> row;
                    if (!_tables.Table(update.TableName).TryGetValue(Convert.ToInt64(f[0]), out row))
                        return Task.FromResult(false);
                    for (int i = 1; i < f.Count && i < row.Count; i++)
                        if (f[i] != "<null>")
                            row[i] = f[i];
                    return Task.FromResult(true);
                }
                var now = DateTime.Now;
                if (update.TableName == "MESSAGES")
                {
                    // One row for the recipient and one for the sender, each keyed by the other party.
                    var to = f[1];
                    var sender = Convert.ToString(_client);
                    var rcv = new List<string>(f);
                    rcv[1] = to; rcv[2] = sender; rcv[4] = now.ToString("HH:mm:ss"); rcv[8] = "1"; rcv[9] = now.ToString("dd.MM.yyyy"); rcv[10] = "1";
                    _tables.Add("MESSAGES", rcv);
                    var snd = new List<string>(rcv);
                    snd[1] = sender; snd[2] = to; snd[8] = "0"; snd[10] = "0";
                    _tables.Add("MESSAGES", snd);
                }
                else if (update.TableName == "FILES_INFO")
                {
                    var row = new List<string>(f);
                    row[1] = Convert.ToString(_client); row[7] = now.ToString("HH:mm:ss"); row[8] = now.ToString("dd.MM.yyyy");
                    _tables.Add("FILES_INFO", row);
                }
                else
                {
                    _tables.Add(update.TableName, f);
                }
                return Task.FromResult(true);
            }
        }
        public Task<bool> Delete(string tableName, long id, CancellationToken cancellationToken = default)
        {
            lock (_tables)
            {
                return Task.FromResult(_tables.Remove(tableName, id));
            }
        }
        /// <summary>
        /// The matching rows, in id order, then an update with no fields that ends them; all carry
        /// this request's own number.
        /// </summary>
        public Task RequestHistory(string tableName, Filters filters, CancellationToken cancellationToken = default)
        {
            lock (_tables)
            {
                var number = ++_requests;
                foreach (var row in _tables.Table(tableName).Values)
                    if (filters.Filters_.All(x => x.Field < row.Count && row[x.Field] == x.Value))
                        _history.Add(Update(tableName, row, number));
                _history.Add(Update(tableName, new List<string>(), number));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Serves one connection: while it lasts, its client has an ACTIVITY row.
        /// </summary>
        public async Task Serve(TcpClient socket, string name)
        {
            List<string> activity;
            lock (_tables)
            {
                _tables._connections.Add(this);
                activity = _tables.Add("ACTIVITY", new List<string>() { "<null>", Convert.ToString(_client), name });
            }
            try
            {
                var transport = new TSocketTransport(socket, new TConfiguration());
                var proto = new TBinaryProtocol(transport);
                var processor = new NiProExtProto_Tables.AsyncProcessor(this);
                while (await transport.PeekAsync(CancellationToken.None) && await processor.ProcessAsync(proto, proto))
                {
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("client {0}: {1}", _client, e.Message);
            }
            finally
            {
                lock (_tables)
                {
                    _tables._connections.Remove(this);
                    _tables.Remove("ACTIVITY", Convert.ToInt64(activity[0]));
                }
                socket.Close();
            }
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            var tables = new Tables();
            var listeners = new List<Task>();
            long clientid = 1;
            foreach (var arg in args)
            {
                var port = Convert.ToInt32(arg.Split('=')[0]);
                var name = arg.Substring(arg.IndexOf('=') + 1);
                var client = clientid++;
                tables.Add("CLIENTS_LIST", new List<string>() { "<null>", Convert.ToString(client), name });
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                Console.WriteLine("client {0} ({1}) on 127.0.0.1:{2}", client, name, port);
                listeners.Add(Task.Run(async () =>
                {
                    while (true)
                    {
                        var socket = await listener.AcceptTcpClientAsync();
                        _ = new Connection(tables, client).Serve(socket, name);
                    }
                }));
            }
            Task.WaitAll(listeners.ToArray());
        }
    }
}
