/*
 * Lazily creates one shared factory that hands out the UI's network info, form collection and user
 * list, each fetched from an internal Factory. The private constructor registers all three types
 * as singleton bindings before any getter can run.
 */
namespace CysaLia
{
    using Utility;

    /// <summary>
    /// 组件工厂<br/>
    /// 所有的UI组件均在此类中定义
    /// </summary>
    class UIComponentFactory
    {
        private static UIComponentFactory instance = null;
        private static object locker = new object();
        /// <summary>
        /// Assigned once in the constructor; each getter delegates to it.
        /// </summary>
        private readonly Factory kernel;

        /// <summary>
        /// 获得工厂实例
        /// </summary>
        public static UIComponentFactory Instance
        {
            get
            {
                // The outer check avoids taking the lock once the instance exists.
                if (instance == null)
                {
                    lock (locker)
                    {
                        // The second check stops two threads that both passed the outer check from
                        // each building an instance.
                        if (instance == null)
                        {
                            instance = new UIComponentFactory();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// 获得网络信息
        /// </summary>
        public NetworkInfo GetNetworkInfo()
        {
            return this.kernel.Get<NetworkInfo>();
        }
        /// <summary>
        /// 获得窗体集合
        /// </summary>
        public FormCollection GetFormCollection()
        {
            return this.kernel.Get<FormCollection>();
        }

        /// <summary>
        /// 获得用户列表
        /// </summary>
        public UserInfoBox GetUserInfoBox()
        {
            return this.kernel.Get<UserInfoBox>();
        }

        private UIComponentFactory()
        {
            this.kernel = new Factory();
            // Binds NetworkInfo to the existing NimHelper instance rather than letting the factory
            // construct one.
            kernel.BindSingleton<NetworkInfo, CysaLiaLib.Connection.NimHelper>(CysaLiaLib.Connection.NimHelper.Instance);
            this.kernel.BindSingleton<FormCollection>();
            this.kernel.BindSingleton<UserInfoBox>();
        }
    }
}
