/*
 * Keeps pending tasks in one list sorted by descending priority, with equal priorities in arrival
 * order. AddTask wakes an idle worker or, while below the thread limit, starts a new one. Each
 * worker takes the head of the list, runs it outside the lock and repeats until it stays idle past
 * the timeout. The list also serves as the lock and monitor for the counters and CurrentTask.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Welvaren.Threading.Tasks
{
    /// <summary>
    /// Runs the tasks given to it on its own named worker threads, in order of priority and then
    /// of arrival. With one thread, tasks run one at a time. A worker that stays idle for
    /// idleTimeout milliseconds ends; the next task starts a new one.
    /// </summary>
    public class SerialTaskManager
    {
        private readonly string _name;
        private readonly int _threadCount;
        private readonly int _idleTimeout;
        private readonly List<Task> _queue = new List<Task>();
        private int _workerCount;
        /// <summary>
        /// Counts workers waiting in Monitor.Wait; while this is above zero, AddTask pulses one of
        /// them instead of starting a thread.
        /// </summary>
        private int _idleCount;
        private Task _currentTask;

        public SerialTaskManager(string name)
            : this(name, 1)
        {
        }

        public SerialTaskManager(string name, int threadCount)
            : this(name, threadCount, Timeout.Infinite)
        {
        }

        public SerialTaskManager(string name, int threadCount, int idleTimeout)
        {
            _name = name;
            _threadCount = threadCount;
            _idleTimeout = idleTimeout;
        }

        /// <summary>
        /// The task being run, or null.
        /// </summary>
        public Task CurrentTask
        {
            get { lock (_queue) return _currentTask; }
        }

        public Task CreateTask(int priority, Action action)
        {
            var task = Task.Create(action);
            AddTask(priority, task);
            return task;
        }

        public Task CreateTask(int priority, Action<Func<bool>> action)
        {
            var task = Task.Create(action);
            AddTask(priority, task);
            return task;
        }

        public Future<T> CreateFuture<T>(int priority, Func<T> func)
        {
            var future = new Future<T>(func);
            AddTask(priority, future);
            return future;
        }

        public void AddTask(int priority, Task task)
        {
            lock (_queue)
            {
                task.Priority = priority;
                // The new task goes before the first task of lower priority, so after its equals:
                // with priorities 5, 5, 1, a new 5 lands at index 2.
                var index = _queue.FindIndex(queued => queued.Priority < priority);
                _queue.Insert(index < 0 ? _queue.Count : index, task);

                if (_idleCount > 0)
                {
                    Monitor.Pulse(_queue);
                }
                else if (_workerCount < _threadCount)
                {
                    _workerCount++;
                    // Background threads do not keep the process alive.
                    new Thread(Work) { Name = _name, IsBackground = true }.Start();
                }
            }
        }

        private void Work()
        {
            while (true)
            {
                Task task;
                lock (_queue)
                {
                    while (_queue.Count == 0)
                    {
                        _idleCount++;
                        var signaled = Monitor.Wait(_queue, _idleTimeout);
                        _idleCount--;
                        // Waking after the timeout without a signal ends the worker only if
                        // nothing is queued yet.
                        if (!signaled && _queue.Count == 0)
                        {
                            _workerCount--;
                            return;
                        }
                    }
                    task = _queue[0];
                    _queue.RemoveAt(0);
                    _currentTask = task;
                }

                // Running outside the lock lets AddTask proceed meanwhile; Task.Run stores any
                // exception, so the worker survives a failing task.
                task.Run();

                lock (_queue)
                {
                    // With several workers, another may already have set _currentTask; only a task
                    // that is still current is cleared.
                    if (_currentTask == task)
                    {
                        _currentTask = null;
                    }
                }
            }
        }
    }
}
