// Stand-in for Apache.NMS.Stomp: a small STOMP 1.0 client over TCP, with only what HornetQIssue calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Apache.NMS.Stomp.Commands
{
    public class Queue : IDestination
    {
        string name;

        public Queue(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return "/queue/" + name;
        }
    }
}

namespace Apache.NMS.Stomp
{
    public class ConnectionFactory : IConnectionFactory
    {
        Uri uri;

        /// <summary>
        /// Only the host and port of the URI are used here, so the scheme is ignored; the library
        /// picks its transport from the URI scheme.
        /// </summary>
        public ConnectionFactory(string uri)
        {
            this.uri = new Uri(uri);
        }

        public IConnection CreateConnection()
        {
            return new Connection(uri);
        }
    }

    class Connection : IConnection, ISession
    {
        TcpClient client;
        Stream input;
        Thread reader;
        ManualResetEvent started = new ManualResetEvent(false);
        volatile bool closed;
        int lastId;
        internal ConcurrentDictionary<string, MessageConsumer> consumers = new ConcurrentDictionary<string, MessageConsumer>();

        public Connection(Uri uri)
        {
            client = new TcpClient(uri.Host, uri.Port);
            input = new BufferedStream(client.GetStream());
            Write("CONNECT", null);
            ReadFrame(out string command, out string body);
            if (command != "CONNECTED")
            {
                client.Close();
                throw new IOException(command + ": " + body);
            }
            reader = new Thread(Read) { IsBackground = true };
            reader.Start();
        }

        public AcknowledgementMode AcknowledgementMode { get; set; }

        // STOMP 1.0 has no sessions: a session's work goes straight to its connection.
        public ISession CreateSession()
        {
            return this;
        }

        public IMessageConsumer CreateConsumer(IDestination destination)
        {
            return CreateConsumer(destination, null);
        }

        public IMessageConsumer CreateConsumer(IDestination destination, string selector)
        {
            MessageConsumer consumer = new MessageConsumer(this, Interlocked.Increment(ref lastId).ToString());
            consumer.clientAcknowledge = AcknowledgementMode == AcknowledgementMode.ClientAcknowledge;
            consumers[consumer.id] = consumer;
            Write("SUBSCRIBE", null, "destination:" + destination, "id:" + consumer.id,
                "ack:" + (consumer.clientAcknowledge ? "client" : "auto"), selector == null ? null : "selector:" + selector);
            return consumer;
        }

        public IMessageProducer CreateProducer(IDestination destination)
        {
            return new MessageProducer(this, destination);
        }

        public void Start()
        {
            started.Set();
        }

        public void Stop()
        {
            started.Reset();
        }

        /// <summary>
        /// Closing a session does nothing in this stub, while the library's session close also
        /// closes the consumers and producers that session made.
        /// </summary>
        void ISession.Close()
        {
        }

        public void Close()
        {
            closed = true;
            started.Set();
            Write("DISCONNECT", null);
            // The broker closes its end once it has handled every frame before DISCONNECT.
            client.Client.Shutdown(SocketShutdown.Send);
            reader.Join();
            client.Close();
        }

        internal void Write(string command, string body, params string[] headers)
        {
            string frame = command + "\n" + string.Concat(headers.Where(header => header != null).Select(header => header + "\n"));
            byte[] bytes = Encoding.UTF8.GetBytes(frame + "\n" + body + "\0");
            lock (client)
            {
                client.GetStream().Write(bytes, 0, bytes.Length);
            }
        }

        void Read()
        {
            try
            {
                while (true)
                {
                    Dictionary<string, string> headers = ReadFrame(out string command, out string body);
                    started.WaitOne();
                    if (closed)
                    {
                        continue;
                    }
                    if (command == "MESSAGE" && consumers.TryGetValue(headers["subscription"], out MessageConsumer consumer))
                    {
                        // Every MESSAGE frame becomes a text message here, while the library makes
                        // a bytes message when the frame carries a content-length header.
                        consumer.Deliver(new TextMessage(body, headers["message-id"], consumer.clientAcknowledge ? this : null));
                    }
                    else if (command == "ERROR")
                    {
                        Console.Error.WriteLine("STOMP ERROR: {0} {1}", headers.GetValueOrDefault("message"), body);
                    }
                }
            }
            catch (IOException)
            {
                // The connection is closed.
            }
        }

        Dictionary<string, string> ReadFrame(out string command, out string body)
        {
            do
            {
                command = ReadUntil('\n');
            }
            while (command.Length == 0);
            Dictionary<string, string> headers = new Dictionary<string, string>();
            for (string line; (line = ReadUntil('\n')).Length > 0; )
            {
                int colon = line.IndexOf(':');
                headers.TryAdd(line.Substring(0, colon), line.Substring(colon + 1));
            }
            body = ReadUntil('\0');
            return headers;
        }

        string ReadUntil(char end)
        {
            MemoryStream bytes = new MemoryStream();
            for (int b; (b = input.ReadByte()) != end; bytes.WriteByte((byte)b))
            {
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }

    class MessageConsumer : IMessageConsumer
    {
        Connection connection;
        internal string id;
        internal bool clientAcknowledge;
        BlockingCollection<IMessage> received = new BlockingCollection<IMessage>();
        MessageListener listener;

        public MessageConsumer(Connection connection, string id)
        {
            this.connection = connection;
            this.id = id;
        }

        // A message that came before a listener is handed to the first one attached.
        public event MessageListener Listener
        {
            add
            {
                lock (received)
                {
                    listener += value;
                    while (received.TryTake(out IMessage message))
                    {
                        value(message);
                    }
                }
            }
            remove
            {
                listener -= value;
            }
        }

        internal void Deliver(IMessage message)
        {
            lock (received)
            {
                if (listener == null)
                {
                    received.Add(message);
                }
                else
                {
                    listener(message);
                }
            }
        }

        public IMessage Receive()
        {
            return received.Take();
        }

        public void Close()
        {
            if (connection.consumers.TryRemove(id, out _))
            {
                connection.Write("UNSUBSCRIBE", null, "id:" + id);
            }
        }
    }

    class MessageProducer : IMessageProducer
    {
        Connection connection;
        IDestination destination;

        public MessageProducer(Connection connection, IDestination destination)
        {
            this.connection = connection;
            this.destination = destination;
        }

        public ITextMessage CreateTextMessage(string text)
        {
            return new TextMessage(text, null, null);
        }

        public void Send(IMessage message)
        {
            Send(message, MsgDeliveryMode.Persistent, MsgPriority.Normal, TimeSpan.Zero);
        }

        // A time to live that is not positive means the message does not expire.
        public void Send(IMessage message, MsgDeliveryMode deliveryMode, MsgPriority priority, TimeSpan timeToLive)
        {
            TextMessage textMessage = (TextMessage)message;
            textMessage.NMSMessageId = Guid.NewGuid().ToString();
            connection.Write("SEND", textMessage.Text, "destination:" + destination,
                "persistent:" + (deliveryMode == MsgDeliveryMode.Persistent ? "true" : "false"), "priority:" + (int)priority,
                timeToLive > TimeSpan.Zero ? "expires:" + DateTimeOffset.UtcNow.Add(timeToLive).ToUnixTimeMilliseconds() : null);
        }

        /// <summary>
        /// Closing a producer does nothing in this stub, unlike the library, where a closed
        /// producer can no longer send.
        /// </summary>
        public void Close()
        {
        }
    }

    class TextMessage : ITextMessage
    {
        Connection acknowledger;

        public TextMessage(string text, string messageId, Connection acknowledger)
        {
            Text = text;
            NMSMessageId = messageId;
            this.acknowledger = acknowledger;
        }

        public string Text { get; set; }

        public string NMSMessageId { get; set; }

        // Only a message received with client acknowledgement is acknowledged to the broker.
        public void Acknowledge()
        {
            if (acknowledger != null)
            {
                acknowledger.Write("ACK", null, "message-id:" + NMSMessageId);
            }
        }
    }
}
