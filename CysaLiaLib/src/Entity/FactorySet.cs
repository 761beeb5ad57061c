/*
 * Supplies the database helper and session objects through a factory that can be replaced.
 * FactorySet.ComFactory starts as the DefaultComponentFactory singleton and can be swapped out.
 * The default factory binds BIMDatabaseHelper to itself and IBIMSession to BIMSession, then
 * resolves each request through that container.
 */
using Utility;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Db;

namespace CysaLiaLib.Entity
{
    class FactorySet
    {
        private static IComponentFactory comFactory = DefaultComponentFactory.Instance;
        public static IComponentFactory ComFactory
        {
            get
            {
                return comFactory;
            }
            set
            {
                comFactory = value;
            }
        }
    }

    class DefaultComponentFactory : IComponentFactory
    {
        private readonly Factory kernel;
        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner check stops two threads that both saw null from each building an instance.
        /// </summary>
        public static DefaultComponentFactory Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new DefaultComponentFactory();
                        }
                    }
                }
                return instance;
            }
        }

        private DefaultComponentFactory()
        {
            kernel = new Factory();
            kernel.BindSelf<BIMDatabaseHelper>();
            kernel.BindType<IBIMSession, BIMSession>();
        }

        public BIMDatabaseHelper CreateDBHelper()
        {
            return kernel.Get<BIMDatabaseHelper>();
        }

        public IBIMSession CreateSession()
        {
            return kernel.Get<IBIMSession>();
        }

        private static object locker = new object();
        private static DefaultComponentFactory instance = null;
    }
}
