/*
 * Repeats a send-then-receive trip until a receiver misses its messages. Each trip sends Message A
 * to the primary queue and Message B to the secondary queue. A first receiver then reads both but
 * acknowledges only A, and a second receiver reads the secondary queue and acknowledges B. Each
 * step runs on its own thread, which is joined before the next step starts.
 */
using System;
using Apache.NMS;

namespace HornetQIssue
{
    class Program
    {
        static void Main(string[] args)
        {
            int round = 0;
            bool timeOut = false;
            while (!timeOut)
            {
                Console.WriteLine("Trip #{0}", ++round);
                Console.WriteLine("Sending Message A and Message B to queues");
                string server = System.Configuration.ConfigurationSettings.AppSettings["server"];
                string primary = System.Configuration.ConfigurationSettings.AppSettings["primaryQueue"];
                string secondary = System.Configuration.ConfigurationSettings.AppSettings["secondaryQueue"];
                int timeout = int.Parse(System.Configuration.ConfigurationSettings.AppSettings["waitTimeout"]);

                ThreadedInteraction ti = new ThreadedInteraction();

                ThreadParams senderB_primary_paramData = new ThreadParams(server, primary, secondary, timeout);
                ThreadParams receiverA_primary_paramData = new ThreadParams(server, primary, secondary, timeout);
                ThreadParams receiverB_secondary_paramData = new ThreadParams(server, secondary, null, timeout);
                
                ti.StartSender(senderB_primary_paramData);
                ti.StartReceiver(receiverA_primary_paramData);
                receiverA_primary_paramData.interaction.Dispose();

                ti.StartReceiver(receiverB_secondary_paramData);
                receiverB_secondary_paramData.interaction.Dispose();

                senderB_primary_paramData.interaction.Dispose();

                // Signaled(0) checks without waiting, and the manual-reset signals survive
                // Dispose, so the loop ends on the first trip where either receiver timed out.
                timeOut = !receiverA_primary_paramData.interaction.Signaled(0) || !receiverB_secondary_paramData.interaction.Signaled(0);
            }
            
            Console.WriteLine("*** Press any key. ***");
            Console.ReadKey();
        }
    }
}
