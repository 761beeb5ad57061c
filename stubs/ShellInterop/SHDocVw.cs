// Stand-in for the COM interop assembly SHDocVw (ShellWindows, InternetExplorer), used by
// 002 Utility/ShellChangeNotifier.cs. Types only: there are no Explorer windows here, and the
// COM ShellWindows object cannot be made under Mono (creating it stops the runtime), so this
// gives no way to create one.
using System.Collections;

namespace SHDocVw
{
    public interface ShellWindows : IEnumerable
    {
    }

    public interface InternetExplorer
    {
        string FullName { get; }
        string LocationURL { get; }
    }
}
