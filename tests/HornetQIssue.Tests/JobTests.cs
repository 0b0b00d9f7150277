/*
 * End-to-end tests that run the built programs against a STOMP broker on the local port and check
 * what they print. Each launched test first drains its queues through the stub client, so messages
 * left by earlier runs don't reach the program. Run then starts the program, gathers standard
 * output line by line until the test's condition holds or a minute passes, and kills it before the
 * assertions read the text.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Apache.NMS;
using Apache.NMS.Stomp.Commands;
using Xunit;

namespace HornetQIssue.Tests
{
    // Each test needs the broker: stubs/broker.sh starts it.
    public class JobTests
    {
        const string Server = "tcp://127.0.0.1:61613";

        // Takes away what earlier, stopped runs left in the queues.
        static void Drain(params string[] queueNames)
        {
            IConnection connection = new Apache.NMS.Stomp.ConnectionFactory(Server).CreateConnection();
            connection.Start();
            foreach (string queueName in queueNames)
            {
                // Each queue gets a consumer with an empty listener; the connection's
                // acknowledgement mode is left at its default, AutoAcknowledge, so each delivered
                // message is dropped without an explicit ACK.
                connection.CreateSession().CreateConsumer(new Queue(queueName)).Listener += message => { };
            }
            // The broker has half a second to push the leftovers before the connection closes;
            // anything slower stays queued.
            Thread.Sleep(500);
            connection.Close();
        }

        // Starts a built program as a user does and reads its output until done holds, for a minute at most.
        static string Run(string program, Func<string, bool> done)
        {
            StringBuilder output = new StringBuilder();
            Stopwatch clock = Stopwatch.StartNew();
            using (Process process = Process.Start(new ProcessStartInfo("dotnet", program + ".dll") { RedirectStandardOutput = true, RedirectStandardInput = true }))
            {
                Task<string> line;
                // Each line wait gets what is left of the 60 seconds, floored at zero; the loop
                // ends when done holds, the wait times out, or a null line shows output has ended.
                while (!done(output.ToString()) && (line = process.StandardOutput.ReadLineAsync()).Wait(Math.Max(0, 60000 - (int)clock.ElapsedMilliseconds)) && line.Result != null)
                {
                    output.Append(line.Result).Append('\n');
                }
                // Kill(true) ends the process and its descendants, whether done held or the minute
                // ran out.
                process.Kill(true);
            }
            return output.ToString();
        }

        [Fact]
        public void ProgramGoesOnWhileReceiverBGetsBackMessageBThatReceiverADidNotAck()
        {
            Drain("primary", "secondary");
            string output = Run("HornetQIssue", text => text.Contains("Trip #3\n"));
            // A receiver's thread may print its line between the two parts of its listener's line.
            output = output.Replace("Receiver is waiting for receipt of Message\n", "");
            Assert.Contains("Trip #3\n", output);
            Assert.Equal(2, Regex.Matches(output, "Message A ID:.+\nMessage B ID:.+\n").Count);
            Assert.Equal(2, Regex.Matches(output, "RecieverA: Message A \\(ACKnowledged\\)\n").Count);
            Assert.Equal(2, Regex.Matches(output, "RecieverA: Message B\n").Count);
            Assert.Equal(2, Regex.Matches(output, "RecieverB: Message B \\(ACKnowledged\\)\n").Count);
        }

        [Fact]
        public void TestProgramAcksEachMessageItSentAndSendsTheNext()
        {
            Drain("CommanderInbound");
            string output = Run("Test", text => text.Contains("message1\nACKing\n"));
            Assert.Contains("Received message : message0\nACKing\n", output);
            Assert.Contains("Received message : message1\nACKing\n", output);
        }

        [Fact]
        public void ReceiverTimesOutWhenOnlyAMessageItDoesNotWaitForComes()
        {
            using (Interaction interaction = new Interaction())
            {
                interaction.Send(Server, "timeout", "Message B");
                interaction.Listen(Server, "timeout", new string[] { "Message A" }, new string[] { "Message A" }, "RecieverA");
                Assert.False(interaction.Signaled(1000));
            }
        }
    }
}
