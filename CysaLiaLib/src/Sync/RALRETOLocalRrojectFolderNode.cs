/*
 * Local tree rooted at the directory given by rootPath, built with the given sync controller.
 */
using CysaLiaLib.RALRETOWatcher;

namespace CysaLiaLib.Sync
{
    class RALRETOLocalRrojectFolderNode : RALRETOLocalTree
    {

        public RALRETOLocalRrojectFolderNode(RALRETORootSyncController controller,string rootPath)
           : base(controller, RALRETODirectoryInfo.Create(rootPath))
        {
            
        }
    }


}
