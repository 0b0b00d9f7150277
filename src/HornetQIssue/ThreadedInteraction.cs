/*
 * Runs each send or receive step on a new thread and blocks until it finishes, handing data in and
 * out through ThreadParams. The receiver picks its mode from whether a secondary queue is given,
 * and the sender puts one message on each of the two queues.
 */
using System;
using System.Linq;
using System.Threading;
using Apache.NMS;

namespace HornetQIssue
{
    class ThreadedInteraction
    {
        /// <summary>
        /// Consumer consumes MessageA from queue and explicitly ack's the message
        /// Consumer consumes MessageB from queue but does not explicitly ack the message
        /// </summary>
        public void ThreadedReceiver(object obj)
        {
            ThreadParams paramData = obj as ThreadParams;
            Console.WriteLine("Receiver is connecting and listening to queue(s)");

            paramData.interaction = new Interaction();

            // With a secondary queue, both consumers share one Interaction, awaiting {"Message
            // A","Message B"} while only Message A is on the ack list. Without one, the primary
            // queue, which here is the secondary queue from Main, is read for Message B, and that
            // message is acknowledged.
            if(paramData.secondaryQueue != null)
            {
                paramData.interaction.Listen(paramData.server, paramData.primaryQueue, new string[] { "Message A" }, new string[] { "Message A" }, "RecieverA");
                paramData.interaction.Listen(paramData.server, paramData.secondaryQueue, new string[] { "Message B" }, null, "RecieverB");
            }
            else
            {
                paramData.interaction.Listen(paramData.server, paramData.primaryQueue, new string[] { "Message B" }, new string[] { "Message B" }, "RecieverB");
            }
            
            Console.WriteLine("Receiver is waiting for receipt of Message");
           
            // Blocks up to waitTimeout milliseconds for all awaited texts.
            Console.WriteLine("Receiver.Signaled() == {0}", paramData.interaction.Signaled(paramData.waitTimeout));

            paramData.interaction.Dispose();
        }

        /// <summary>
        /// Publishes MessageA and MessageB to queue
        /// </summary>
        public void ThreadedSender(object obj)
        {
            ThreadParams paramData = obj as ThreadParams;

            paramData.interaction = new Interaction();

            string mesageID = paramData.interaction.Send(paramData.server, paramData.primaryQueue, "Message A");
            Console.WriteLine("Message A ID:{0}", mesageID);
            string mesageBID = paramData.interaction.Send(paramData.server, paramData.secondaryQueue, "Message B");
            Console.WriteLine("Message B ID:{0}", mesageBID);
        }

        public void StartSender(ThreadParams paramData)
        {
            Start(paramData, ThreadedSender);
        }

        public void StartReceiver(ThreadParams paramData)
        {
            Start(paramData, ThreadedReceiver);
        }

        protected void Start(ThreadParams paramData, ParameterizedThreadStart start)
        {
            Thread thread = new Thread(start);
            thread.Start(paramData);
            // Joining makes each step finish before the caller continues, so the steps never
            // overlap.
            thread.Join();
        }
    }
}
