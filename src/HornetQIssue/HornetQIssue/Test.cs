/*
 * Repeatedly round-trips a text message through one STOMP queue, opening and closing a fresh
 * connection, session, producer and consumer on every pass. A message is sent only when none is
 * pending. The pass then blocks until something is received and acknowledges it only if its text
 * matches the last sent text.
 */
using System;
using System.Collections.Generic;
using Apache.NMS;
using Apache.NMS.Stomp.Commands;

namespace HornetQIssue
{
	class Test
	{
		static void Main(string[] args)
		{
			String msg = "";
			String uri = System.Configuration.ConfigurationSettings.AppSettings["server"];
			String ackQueuename = "CommanderInbound";
			bool awaitingAck = false;
			int messageCount = 0;

			while(true == true)
			{
				// Create a new ConnectionFactory
				IConnectionFactory connectionFactory = new Apache.NMS.Stomp.ConnectionFactory(uri);
						
				// Create a new Connection
				IConnection connection = connectionFactory.CreateConnection();
				connection.AcknowledgementMode = AcknowledgementMode.ClientAcknowledge;
				connection.Start();

				// Crrate session
				ISession session = connection.CreateSession();
	
				Console.WriteLine("Creating producer");

				IMessageProducer msgProducer = session.CreateProducer(new Queue(ackQueuename));
				
				ITextMessage prodMsg = msgProducer.CreateTextMessage("message" + messageCount);

				// Skipped while a sent message is still unmatched, so that pass only receives.
				if (false == awaitingAck)
				{
					Console.WriteLine("Sending message : " + prodMsg.Text);
					msgProducer.Send(prodMsg);
					msg = prodMsg.Text;
					awaitingAck = true;
				}
				

				Console.WriteLine("Creating consumer");
				IMessageConsumer consumer = session.CreateConsumer(new Queue(ackQueuename), null);
				
				// Receive without a timeout blocks until a message arrives.
				ITextMessage rxMsg = consumer.Receive() as ITextMessage;
				Console.WriteLine("Received message : " + rxMsg.Text);

				// On a mismatch the counter stays put, so "message3" is not sent again.
				if (true == (rxMsg.Text.Equals(msg)))
				{
					Console.WriteLine("ACKing");
					rxMsg.Acknowledge(); // Client Acknowlegment
					messageCount++;
					awaitingAck = false;
				}

				msgProducer.Close();
				msgProducer = null;
				consumer.Close();
				consumer = null;
				session.Close();
				connection.Close();
				session = null;
				connection = null;
				connectionFactory = null;
			}
		}
	}
}
