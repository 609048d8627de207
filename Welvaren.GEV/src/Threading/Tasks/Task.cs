using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Welvaren.Threading.Tasks
{
    /// <summary>
    /// A piece of work that a <see cref="SerialTaskManager"/> runs. Waiting on it returns once it
    /// has run and rethrows what it threw.
    /// </summary>
    public class Task
    {
        private readonly Action<Func<bool>> _action;
        private readonly ManualResetEvent _done = new ManualResetEvent(false);
        private volatile bool _isCancelRequested;
        private Exception _error;

        internal int Priority;

        protected Task()
        {
        }

        private Task(Action<Func<bool>> action)
        {
            _action = action;
        }

        public static Task Create(Action action)
        {
            return new Task(queryCancel => action());
        }

        internal static Task Create(Action<Func<bool>> action)
        {
            return new Task(action);
        }

        /// <summary>
        /// The work itself; queryCancel answers whether cancellation has been asked for.
        /// </summary>
        protected virtual void Execute(Func<bool> queryCancel)
        {
            _action(queryCancel);
        }

        internal void Run()
        {
            try
            {
                Execute(() => _isCancelRequested);
            }
            catch (Exception ex)
            {
                _error = ex;
            }
            finally
            {
                _done.Set();
            }
        }

        public void Wait()
        {
            _done.WaitOne();
            if (_error != null)
            {
                ExceptionDispatchInfo.Capture(_error).Throw();
            }
        }

        /// <summary>
        /// Asks the task to stop and waits until it has.
        /// </summary>
        public void CancelAndWait()
        {
            _isCancelRequested = true;
            Wait();
        }
    }

    /// <summary>
    /// A task that computes a value; <see cref="Value"/> waits for it.
    /// </summary>
    public class Future<T> : Task
    {
        private readonly Func<T> _func;
        private T _value;

        internal Future(Func<T> func)
        {
            _func = func;
        }

        protected override void Execute(Func<bool> queryCancel)
        {
            _value = _func();
        }

        public T Value
        {
            get
            {
                Wait();
                return _value;
            }
        }
    }
}
