using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Entity;
using CysaLiaLib.Utility;
using System;

namespace CysaLiaLib.Connection
{
    /// <summary>
    /// Login state of the server's push connection. No push channel is opened: a login asks the
    /// server for the account's IM credentials, and success counts as connected.
    /// </summary>
    public class NimHelper : ServerListener
    {
        private static readonly NimHelper instance = new NimHelper();

        public static NimHelper Instance
        {
            get { return instance; }
        }

        public event Action ConnectEvent;
        public event Action DisconnectEvent;

        public bool HasLogin { get; private set; }

        private NimHelper()
        {
        }

        public LoginResult Login(string account)
        {
            YXInfo info = null;
            try
            {
                info = FactorySet.ComFactory.CreateSession().GetYXInfo().Result;
            }
            catch (Exception ex)
            {
                Log.GetDefaultLog().Error("IM login failed.", ex);
            }
            if (info == null)
            {
                HasLogin = false;
                DisconnectEvent?.Invoke();
                return LoginResult.Fail;
            }
            HasLogin = true;
            ConnectEvent?.Invoke();
            return LoginResult.Success;
        }

        public void Logout()
        {
            HasLogin = false;
            DisconnectEvent?.Invoke();
        }
    }
}
