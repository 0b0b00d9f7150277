/*
 * Carries the server, queue names and wait timeout into a worker thread, and carries back the
 * Interaction that thread creates so the caller can query it after the join.
 */
namespace HornetQIssue
{
    class ThreadParams
    {
        public ThreadParams(string server, string primaryQueue, string secondaryQueue, int waitTimeout)
        {
            this.server = server;
            this.primaryQueue = primaryQueue;
            this.secondaryQueue = secondaryQueue;
            this.waitTimeout = waitTimeout;
        }

        public string server { get; set; }
        public string primaryQueue { get; set; }
        public string secondaryQueue { get; set; }
        public int waitTimeout { get; set; }

        public Interaction interaction { get; set; }
    }
}
