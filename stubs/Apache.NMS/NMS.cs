// Stand-in for the Apache.NMS API: only the types and members that HornetQIssue calls.
using System;

namespace Apache.NMS
{
    /// <summary>
    /// Apache.NMS also defines DupsOkAcknowledge, Transactional and IndividualAcknowledge; this
    /// stub has only these two.
    /// </summary>
    public enum AcknowledgementMode { AutoAcknowledge, ClientAcknowledge }

    public enum MsgDeliveryMode { NonPersistent, Persistent }

    public enum MsgPriority { Normal = 4 }

    public delegate void MessageListener(IMessage message);

    public interface IDestination
    {
    }

    public interface IMessage
    {
        string NMSMessageId { get; }
        void Acknowledge();
    }

    public interface ITextMessage : IMessage
    {
        string Text { get; set; }
    }

    public interface IConnectionFactory
    {
        IConnection CreateConnection();
    }

    public interface IConnection
    {
        AcknowledgementMode AcknowledgementMode { get; set; }
        ISession CreateSession();
        void Start();
        void Stop();
        void Close();
    }

    public interface ISession
    {
        IMessageConsumer CreateConsumer(IDestination destination);
        IMessageConsumer CreateConsumer(IDestination destination, string selector);
        IMessageProducer CreateProducer(IDestination destination);
        void Close();
    }

    public interface IMessageConsumer
    {
        event MessageListener Listener;
        IMessage Receive();
        void Close();
    }

    public interface IMessageProducer
    {
        ITextMessage CreateTextMessage(string text);
        void Send(IMessage message);
        void Send(IMessage message, MsgDeliveryMode deliveryMode, MsgPriority priority, TimeSpan timeToLive);
        void Close();
    }
}
