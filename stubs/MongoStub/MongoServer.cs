// Stand-in for a MongoDB server: speaks the wire protocol as MongoDB.Driver 3.14 uses it (the OP_QUERY
// handshake, then OP_MSG for hello, ping, find, getMore, killCursors and endSessions) over collections
// held in memory, one array of documents per collection name.
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MongoStub
{
    public class MongoServer
    {
        private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
        private readonly BsonDocument data;
        private readonly TcpListener listener;
        private int lastRequestId;

        public MongoServer(BsonDocument data, int port = 0)
        {
            this.data = data;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() => { while (true) { var client = listener.AcceptTcpClient(); new Thread(() => { try { Serve(client); } catch (IOException) { } }) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public static void Main(string[] args)
        {
            new MongoServer(BsonDocument.Parse(File.ReadAllText(args[0])), int.Parse(args[1]));
            Console.WriteLine("MongoDB stand-in on 127.0.0.1:" + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new BinaryReader(stream);
                while (true)
                {
                    int length = reader.ReadInt32(), requestId = reader.ReadInt32();
                    reader.ReadInt32();
                    int opCode = reader.ReadInt32();
                    byte[] body = reader.ReadBytes(length - 16);
                    int pos = 4;
                    if (opCode == OpQuery)
                    {
                        while (body[pos++] != 0) { } // full collection name
                        pos += 8; // numberToSkip, numberToReturn
                        byte[] reply = Command(ReadDocument(body, ref pos)).ToBson();
                        Write(stream, requestId, OpReply, new byte[16], BitConverter.GetBytes(1), reply);
                    }
                    else if (opCode == OpMsg)
                    {
                        BsonDocument command = null;
                        // The checksum is stepped over, not checked as a real server checks it,
                        // and the moreToCome flag is ignored, so every OP_MSG gets a reply where a
                        // real server would send none.
                        int end = (BitConverter.ToInt32(body, 0) & 1) != 0 ? body.Length - 4 : body.Length; // checksum
                        while (pos < end)
                        {
                            if (body[pos++] == 0) command = ReadDocument(body, ref pos);
                            else pos += BitConverter.ToInt32(body, pos); // document sequence: not used by these commands
                        }
                        Write(stream, requestId, OpMsg, new byte[5], Command(command).ToBson());
                    }
                    else return;
                }
            }
        }

        private void Write(Stream stream, int responseTo, int opCode, params byte[][] parts)
        {
            int length = 16 + parts.Sum(p => p.Length);
            var message = new MemoryStream();
            foreach (int field in new[] { length, Interlocked.Increment(ref lastRequestId), responseTo, opCode })
                message.Write(BitConverter.GetBytes(field), 0, 4);
            foreach (byte[] part in parts) message.Write(part, 0, part.Length);
            stream.Write(message.ToArray(), 0, length);
        }

        private static BsonDocument ReadDocument(byte[] body, ref int pos)
        {
            int size = BitConverter.ToInt32(body, pos);
            var document = BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(body, pos, size));
            pos += size;
            return document;
        }

        private BsonDocument Command(BsonDocument command)
        {
            string name = command.GetElement(0).Name;
            try
            {
                switch (name.ToLowerInvariant())
                {
                    case "hello":
                    case "ismaster":
                        return new BsonDocument
                        {
                            { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                            { "maxBsonObjectSize", 16777216 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                            { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 },
                            { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "ok", 1 }
                        };
                    case "find":
                        // Every match goes back in firstBatch with cursor id 0, whatever the
                        // batchSize; by default a real server sends at most 101 documents in a
                        // first batch and keeps the rest for getMore.
                        return Cursor(command, "firstBatch", Find(command));
                    case "getmore":
                        return Cursor(command, "nextBatch", new BsonArray());
                    case "killcursors":
                        return new BsonDocument { { "cursorsKilled", command["cursors"] }, { "ok", 1 } };
                    case "ping":
                    case "endsessions":
                        return new BsonDocument("ok", 1);
                }
                throw new NotSupportedException("no such command: '" + name + "'");
            }
            catch (Exception e)
            {
                // Errors carry only ok and errmsg, without the code and codeName that a real
                // server adds.
                return new BsonDocument { { "ok", 0 }, { "errmsg", e.Message } };
            }
        }

        private static BsonDocument Cursor(BsonDocument command, string batchName, BsonArray batch) =>
            new BsonDocument
            {
                { "cursor", new BsonDocument { { batchName, batch }, { "id", 0L }, { "ns", command["$db"] + "." + command[0] } } },
                { "ok", 1 }
            };

        private BsonArray Find(BsonDocument command)
        {
            BsonDocument filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            BsonDocument sort = command.GetValue("sort", new BsonDocument()).AsBsonDocument;
            int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
            BsonDocument[] found;
            lock (data)
                found = data.GetValue(command["find"].AsString, new BsonArray()).AsBsonArray
                    .Select(d => d.AsBsonDocument).Where(d => Matches(d, filter)).ToArray();
            Comparison<BsonDocument> order = (a, b) => sort.Elements
                .Select(s => s.Value.ToInt32() * a.GetValue(s.Name, BsonNull.Value).CompareTo(b.GetValue(s.Name, BsonNull.Value)))
                .FirstOrDefault(c => c != 0);
            var sorted = found.OrderBy(d => d, Comparer<BsonDocument>.Create(order));
            return new BsonArray(limit > 0 ? sorted.Take(limit) : sorted);
        }

        /// <summary>
        /// Names are matched as they stand, so dotted paths do not reach into subdocuments as they
        /// do in MongoDB; a condition led by any operator but $gt fails the command, and $or or
        /// $nor, whose value is an array, matches nothing.
        /// </summary>
        private static bool Matches(BsonDocument document, BsonDocument filter) =>
            filter.Elements.All(f =>
                f.Name == "$and" ? f.Value.AsBsonArray.All(part => Matches(document, part.AsBsonDocument))
                : f.Value is BsonDocument condition && condition.ElementCount > 0 && condition.GetElement(0).Name.StartsWith("$")
                    ? condition.Elements.All(op => Compare(document.GetValue(f.Name, null), op))
                    : document.GetValue(f.Name, BsonNull.Value).Equals(f.Value));

        private static bool Compare(BsonValue value, BsonElement op)
        {
            if (op.Name != "$gt") throw new NotSupportedException("unknown operator: " + op.Name);
            return value != null && (value.BsonType == op.Value.BsonType || value.IsNumeric && op.Value.IsNumeric) && value.CompareTo(op.Value) > 0;
        }
    }
}
