namespace Core.ServerIO {
    using System.Threading.Tasks;

    public class ThreadWorker {
        private ActiveThread _AT;
        private Task _Task;
        public DoWorkDelegate RunWorkerCompleted, DoWork;

        public delegate void DoWorkDelegate(ActiveThread athr);

        public ThreadWorker(ActiveThread at) { _AT = at; }

        /// <summary>
        /// Runs on a thread-pool task; nothing awaits it, so failures are reported only through the
        /// log.
        /// </summary>
        public void RunWorkerAsync() { _Task = Task.Factory.StartNew(Worker); }

        private void Worker() {
            try {
                // Both delegates must be set before the call: a null one throws and is logged.
                // RunWorkerCompleted is skipped when DoWork throws.
                DoWork(_AT);
                RunWorkerCompleted(_AT);
            }
            catch (System.Exception ex) {
                Logger.LogException("ThreadWorker.Exception", ex);
                // Task.Exception is still null while the task is running, and the task field may
                // not be set yet, so this line normally logs nothing useful.
                Logger.LogException("ThreadWorker.TaskException", _Task?.Exception);
            }
        }
    }
}
