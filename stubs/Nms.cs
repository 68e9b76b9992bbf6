// Replacement for Apache.NMS and Apache.NMS.ActiveMQ, which NuGet does not serve here: the members
// that FenteZo calls, speaking STOMP 1.1 over TCP to the host and port of the broker's URI.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Apache.NMS
{
    public interface IConnectionFactory
    {
        IConnection CreateConnection(string userName, string password);
    }

    public interface IConnection
    {
        void Start();
        ISession CreateSession();
        void Close();
    }

    public interface ISession
    {
        IDestination GetTopic(string name);
        IMessageConsumer CreateConsumer(IDestination destination);
        void Close();
    }

    public interface IDestination
    {
    }

    public interface IMessageConsumer : IDisposable
    {
        /// <summary>Blocks for the next message; null once this side has closed the consumer or the connection.</summary>
        IMessage Receive();
    }

    public interface IMessage
    {
    }

    public interface ITextMessage : IMessage
    {
        string Text { get; }
    }
}

namespace Apache.NMS.ActiveMQ
{
    public class ConnectionFactory : IConnectionFactory
    {
        private readonly Uri _uri;

        public ConnectionFactory(string brokerUri)
        {
            _uri = new Uri(brokerUri);
        }

        public IConnection CreateConnection(string userName, string password)
        {
            return new Connection(_uri.Host, _uri.Port, userName, password);
        }
    }

    internal class Frame
    {
        public string Command;
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
        public byte[] Body;
    }

    internal class Connection : IConnection
    {
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private int _lastSubscription;

        public Connection(string host, int port, string userName, string password)
        {
            _client = new TcpClient(host, port);
            _stream = _client.GetStream();
            try
            {
                Send("CONNECT", "accept-version:1.1", "host:" + host, "login:" + userName, "passcode:" + password);
                if (Read().Command != "CONNECTED")
                    throw new IOException("The broker did not answer CONNECT.");
            }
            catch
            {
                _client.Close();
                throw;
            }
        }

        public bool Closed { get; private set; }

        public void Start()
        {
        }

        public ISession CreateSession() => new Session(this);

        public int NextSubscription() => ++_lastSubscription;

        public void Send(string command, params string[] headers)
        {
            var frame = Encoding.UTF8.GetBytes(command + "\n" + string.Concat(Array.ConvertAll(headers, h => h + "\n")) + "\n\0");
            lock (_stream)
                _stream.Write(frame, 0, frame.Length);
        }

        /// <summary>The next frame; an ERROR frame or a broken link throws.</summary>
        public Frame Read()
        {
            var frame = new Frame();
            do frame.Command = ReadLine(); while (frame.Command == "");
            for (var line = ReadLine(); line != ""; line = ReadLine())
            {
                var colon = line.IndexOf(':');
                var name = line.Substring(0, colon);
                if (!frame.Headers.ContainsKey(name))
                    frame.Headers[name] = line.Substring(colon + 1);
            }
            var body = new MemoryStream();
            if (frame.Headers.TryGetValue("content-length", out var length))
            {
                for (var i = int.Parse(length); i > 0; i--)
                    body.WriteByte(ReadByte());
                ReadByte();
            }
            else
            {
                for (var b = ReadByte(); b != 0; b = ReadByte())
                    body.WriteByte(b);
            }
            frame.Body = body.ToArray();
            if (frame.Command == "ERROR")
                throw new IOException("The broker sent ERROR: " + (frame.Headers.TryGetValue("message", out var message) ? message : Encoding.UTF8.GetString(frame.Body)));
            return frame;
        }

        private byte ReadByte()
        {
            var b = _stream.ReadByte();
            if (b < 0)
                throw new EndOfStreamException("The broker closed the connection.");
            return (byte)b;
        }

        private string ReadLine()
        {
            var line = new MemoryStream();
            for (var b = ReadByte(); b != '\n'; b = ReadByte())
                line.WriteByte(b);
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }

        public void Close()
        {
            if (Closed)
                return;
            Closed = true;
            try
            {
                Send("DISCONNECT");
            }
            catch (IOException)
            {
            }
            _client.Close();
        }
    }

    internal class Session : ISession
    {
        private readonly Connection _connection;

        public Session(Connection connection)
        {
            _connection = connection;
        }

        public IDestination GetTopic(string name) => new Topic("/topic/" + name);

        public IMessageConsumer CreateConsumer(IDestination destination) => new MessageConsumer(_connection, ((Topic)destination).Name);

        /// <summary>STOMP has no sessions: the connection's Close ends the link.</summary>
        public void Close()
        {
        }
    }

    internal class Topic : IDestination
    {
        public Topic(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    internal class MessageConsumer : IMessageConsumer
    {
        private readonly Connection _connection;
        private readonly string _id;
        private bool _closed;

        public MessageConsumer(Connection connection, string destination)
        {
            _connection = connection;
            _id = connection.NextSubscription().ToString();
            connection.Send("SUBSCRIBE", "destination:" + destination, "id:" + _id, "ack:auto");
        }

        public IMessage Receive()
        {
            try
            {
                while (!_closed && !_connection.Closed)
                {
                    var frame = _connection.Read();
                    if (frame.Command == "MESSAGE" && frame.Headers.TryGetValue("subscription", out var id) && id == _id)
                        return frame.Headers.ContainsKey("content-length") ? new Message() : new TextMessage(Encoding.UTF8.GetString(frame.Body));
                }
            }
            catch (Exception) when (_closed || _connection.Closed)
            {
            }
            return null;
        }

        public void Dispose()
        {
            if (_closed || _connection.Closed)
                return;
            _closed = true;
            try
            {
                _connection.Send("UNSUBSCRIBE", "id:" + _id);
            }
            catch (IOException)
            {
            }
        }
    }

    internal class Message : IMessage
    {
    }

    internal class TextMessage : ITextMessage
    {
        public TextMessage(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}
