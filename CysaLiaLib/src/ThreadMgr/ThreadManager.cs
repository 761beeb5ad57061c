/*
 * Keeps one shared registry of named worker tasks, each created through CreateThread and looked up
 * later by name. A task stays registered from creation until it raises EndRun, when Task_EndRun
 * removes it, so a name can then be reused. All reads and writes of the registry happen under one
 * lock, and the list properties hand back array copies rather than the live collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CysaLiaLib.ThreadMgr
{
    public class ThreadManager : IThreadManager
    {
        /// <summary>
        /// Created on first read of Instance; the constructor is private, so that getter is the
        /// only way to get a manager.
        /// </summary>
        static IThreadManager _instance;

        readonly object _thrLock = new object();
        /// <summary>
        /// Keyed by task name; an entry is added in CreateThread and removed when its task signals
        /// EndRun.
        /// </summary>
        readonly Dictionary<string, IThreadTask> _taskDic = new Dictionary<string, IThreadTask>();

        /// <summary>
        /// 全部线程
        /// </summary>
        public IThreadTask[] AllThreads
        {
            get
            {
                lock (_thrLock)
                {
                    // The array is built inside the lock, so callers can iterate it while other
                    // threads add or remove tasks.
                    return _taskDic.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// 存活线程
        /// </summary>
        public IThreadTask[] AliveThreads
        {
            get
            {
                lock (_thrLock)
                {
                    // Alive is checked once, at the time of this call, so a task in the result may
                    // have stopped by the time the caller uses it.
                    return _taskDic.Values
                                  .Where(p => p.Alive)
                                  .ToArray();
                }
            }
        }

        /// <summary>
        /// 线程管理实例对象
        /// </summary>
        public static IThreadManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ThreadManager();
                }
                return _instance;

            }
        }

        private ThreadManager()
        {
        }

        /// <summary>
        /// 建立线程
        /// </summary>
        /// <param name="name">线程名称</param>
        /// <param name="taskAction">任务方法</param>
        public IThreadTask CreateThread(string name, Action<object> taskAction)
        {
            // Uses the 临时任务 type, normal priority and an interval of 0 milliseconds.
            return CreateThread(name, ThreadTaskType.临时任务, ThreadPriority.Normal, 0, taskAction);
        }

        /// <summary>
        /// 建立线程
        /// </summary>
        /// <param name="name">线程名称</param>
        /// <param name="taskType">任务类型</param>
        /// <param name="interval">时间间隔（毫秒）</param>
        /// <param name="taskAction">任务方法</param>
        public IThreadTask CreateThread(string name, ThreadTaskType taskType, int interval, Action<object> taskAction)
        {
            return CreateThread(name, taskType,  ThreadPriority.Normal,interval, taskAction);
        }

        /// <summary>
        /// 建立线程
        /// </summary>
        /// <param name="name">线程名称</param>
        /// <param name="taskType">任务类型</param>
        /// <param name="priority">线程优先级</param>
        /// <param name="interval">时间间隔（毫秒）</param>
        /// <param name="taskAction">任务方法</param>
        public IThreadTask CreateThread(string name, ThreadTaskType taskType,ThreadPriority priority, int interval, Action<object> taskAction)
        {
            lock (_thrLock)
            {
                // A name still in the registry is rejected with an exception; once its task has
                // ended and been removed, the same name is accepted again.
                if (_taskDic.ContainsKey(name))
                {
                    throw new Exception("已经存在名称为[" + name + "]的线程");
                }

                var task = new ThreadTask(name, taskType, interval, taskAction,priority,this);

                // The task is wired to the manager and stored in the same locked step, so its
                // entry can only be removed through this handler.
                task.EndRun += Task_EndRun;

                _taskDic[name] = task;

                return task;
            }
        }

        void Task_EndRun(object sender, RunEventArgs e)
        {
            lock (_thrLock)
            {
                var task = sender as IThreadTask;

                // Lookup is by the task's Name, the same key that CreateThread used to store it.
                if (_taskDic.ContainsKey(task.Name))
                {
                    _taskDic.Remove(task.Name);
                }
            }
        }

        /// <summary>
        /// 获取线程
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public IThreadTask GetThread(string name)
        {
            lock (_thrLock)
            {
                if (_taskDic.ContainsKey(name))
                {
                    return _taskDic[name];
                }
                // Null for a name that was never registered or whose task has already ended.
                return null;
            }
        }
    }
}
