using RALMEDEX.DASLib.Communication;

namespace RALMEDEX.DASLib.Command
{
    /// <summary>
    /// One request to a unit: the line is the command's class name and its arguments, and the
    /// values of the unit's reply fill the command's results.
    /// </summary>
    public abstract class DASCommand
    {
        private readonly ICommunication _comm;
        private readonly int _timeout;

        protected DASCommand(ICommunication comm, int timeout = 0)
        {
            _comm = comm;
            _timeout = timeout;
        }

        protected virtual string Arguments { get { return null; } }

        protected virtual void ReadReply(string[] values)
        {
        }

        public void SyncExecute()
        {
            string request = Arguments == null ? GetType().Name : GetType().Name + " " + Arguments;
            ReadReply(_comm.Exchange(request, _timeout));
        }

        protected static bool ReadFlag(string value)
        {
            return value == "1";
        }
    }

    /// <summary>
    /// The commands that read one attribute of the unit by its key.
    /// </summary>
    public abstract class QueryAttribute<TKey> : DASCommand where TKey : struct
    {
        protected QueryAttribute(ICommunication comm, int timeout = 0) : base(comm, timeout)
        {
        }

        public TKey Key { get; set; }
        public object Value { get; private set; }

        protected override string Arguments { get { return Key.ToString(); } }

        protected override void ReadReply(string[] values)
        {
            Value = values[0];
        }
    }
}
