/*
 * Declares the login contract, where LoginResult has Success at 0 and Fail at 1.
 */
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Entity;

namespace CysaLiaLib.Connection
{
    public enum LoginResult
    {
        Success=0,Fail
    }

    public interface ServerListener
    {
        LoginResult Login(string account);
        void Logout();
        bool HasLogin{ get;}
    }
}
