/*
 * Holds one STOMP connection and session in client-acknowledge mode, used either to send or to
 * listen. The first Listen call connects and attaches one consumer. A later call attaches a second
 * consumer on the same session. Both consumers feed Listener, which strikes each received text off
 * the awaited list, acknowledges texts on the ack list and sets a manual-reset signal once nothing
 * is awaited. Callers then poll or wait on that signal through Signaled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Apache.NMS;
using Apache.NMS.Stomp;
using Apache.NMS.Stomp.Commands;

namespace HornetQIssue
{
    class Interaction : IDisposable
    {
        IConnectionFactory factory;
        IConnection connection;
        ISession session;

        IMessageConsumer consumerA;
        IMessageConsumer consumerB;

        /// <summary>
        /// Texts still awaited; Listener shrinks this list and Listen grows it, both while holding
        /// the lock on this.
        /// </summary>
        string[] waitForMessages;
        string[] ackForMessages;
        string logInfo;

        /// <summary>
        /// Manual reset, so once set it stays set, even after Dispose, until Listen resets it.
        /// </summary>
        EventWaitHandle signal = new EventWaitHandle(false, EventResetMode.ManualReset);

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Closes consumers before the session and the session before the connection, nulling each
        /// field so a second call does nothing.
        /// </summary>
        protected void Disconnect()
        {
            if (consumerA != null)
            {
                consumerA.Close();
                consumerA = null;
            }
            if (consumerB != null)
            {
                consumerB.Close();
                consumerB = null;
            }
            if (session != null)
            {
                session.Close();
                session = null;
            }
            if (connection != null)
            {
                connection.Stop();
                connection.Close();
                connection = null;
            }
            factory = null;
        }

        protected void Connect(string serverName)
        {
            // Each Send therefore closes the previous connection before opening a new one.
            Disconnect();
            factory = new Apache.NMS.Stomp.ConnectionFactory(serverName);
            connection = factory.CreateConnection();
            // Received messages stay unacknowledged until Listener calls Acknowledge on them.
            connection.AcknowledgementMode = AcknowledgementMode.ClientAcknowledge;
            connection.Start();
            session = connection.CreateSession();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual void Listener(IMessage message)
        {
            ITextMessage msg = message as ITextMessage;

            Console.Write("{0}: {1}", logInfo, msg.Text);
            // Removes every copy of the received text; for example, awaiting {"Message A","Message
            // B"} and receiving "Message B" leaves {"Message A"}.
            waitForMessages = waitForMessages.Where(waitForMessage => waitForMessage != msg.Text).ToArray();


            if (ackForMessages.Contains(msg.Text))
            {
                message.Acknowledge();
                Console.WriteLine(" (ACKnowledged)");
            }
            else
            {
                Console.WriteLine(string.Empty);
            }


            if(waitForMessages.Length == 0)
            {
                signal.Set();
            }
        }

        public bool Signaled(int wait)
        {
            return signal.WaitOne(wait);
        }

        public void Listen(string serverName, string queueName, string[] waitForMessages, string[] ackForMessages, string logInfo)
        {
            if (consumerA == null)
            {
                this.signal.Reset();
                this.logInfo = logInfo;
                Connect(serverName);
                this.ackForMessages = ackForMessages;
                this.waitForMessages = waitForMessages;
                this.consumerA = session.CreateConsumer(new Queue(queueName));
                consumerA.Listener += Listener;
            }
            else
            {
                // Message A may have come and set the signal already: Listener locks this too.
                lock (this)
                {
                    this.waitForMessages = this.waitForMessages.Concat(waitForMessages).ToArray();
                    if (this.waitForMessages.Length > 0)
                    {
                        signal.Reset();
                    }
                }
                // Created after the awaited list is extended, so its message is already awaited;
                // the ack list stays as the first call set it.
                this.consumerB = session.CreateConsumer(new Queue(queueName));
                consumerB.Listener += Listener;
            }
        }

        public string Send(string serverName, string queueName, string message)
        {
            Connect(serverName);
            IMessageProducer requestProducer = session.CreateProducer(new Queue(queueName));
            ITextMessage msg = requestProducer.CreateTextMessage(message);
            requestProducer.Send(msg, MsgDeliveryMode.Persistent, MsgPriority.Normal, TimeSpan.MinValue);
            return msg.NMSMessageId;
        }


    }
}
