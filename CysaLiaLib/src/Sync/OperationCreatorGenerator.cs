/*
 * Builds two lookup tables, created on first request and then reused, that map each OperationType
 * to a creator delegate. Unary creators take one node and a local watcher, and binary creators
 * take a changed node, a target node and the watcher. When a delegate runs, it checks whether the
 * node is a file, a folder or the tree root. It then asks CloudOperationFactory or
 * LocalOperationFactory for the matching task and wraps it in a sync operation: factory tasks from
 * CloudOperationFactory become LocalSyncOperation or LocalRenameOperation, and those from
 * LocalOperationFactory become the Cloud* operation types. GetConflictName and GetNewName pick a
 * name that no sibling already uses, for the rename entries.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using CysaLiaLib.RALRETOWatcher;
using CysaLiaLib.Operation;

namespace CysaLiaLib.Sync
{
    class OperationCreatorGenerator
    {
        /// <summary>
        /// Null until GenerateUnitaryCreators first runs; after that, every call returns this same
        /// instance.
        /// </summary>
        private ConcurrentDictionary<OperationType, UnitaryCreator> unitaryOperationCreator;
        private ConcurrentDictionary<OperationType, BinaryCreator> binaryOperationCreator;

        public ConcurrentDictionary<OperationType, UnitaryCreator> GenerateUnitaryCreators()
        {
            if (unitaryOperationCreator != null)
            {
                return unitaryOperationCreator;
            }
            // The dictionary is assigned before the Prepare calls because AddToUnitary writes into
            // this field; with the order reversed, the first TryAdd would hit a null field.
            unitaryOperationCreator = new ConcurrentDictionary<OperationType, UnitaryCreator>();
            PrepareUnitaryLocalOperationCreator();
            PrepareUnitaryCloudOperationCreator();
            return unitaryOperationCreator;
        }

        public ConcurrentDictionary<OperationType, BinaryCreator> GenerateBinaryCreators()
        {
            if (binaryOperationCreator != null)
            {
                return binaryOperationCreator;
            }
            // Same ordering as the unary table: AddToBinary needs this field to exist before the
            // Prepare methods run.
            binaryOperationCreator = new ConcurrentDictionary<OperationType, BinaryCreator>();
            PrepareBinaryLocalOperationCreator();
            PrepareBinaryCloudOperationCreator();
            return binaryOperationCreator;
        }

        private void AddToUnitary(OperationType type, Func<INEFSNode, INEFSLocalWatcher, ISyncOperation> func)
        {
            // TryAdd keeps the first creator registered for a type; a second registration under
            // the same OperationType is silently ignored.
            unitaryOperationCreator.TryAdd(type, new UnitaryCreator(func, type));
        }

        private void AddToBinary(OperationType type, Func<INEFSNode, INEFSNode, INEFSLocalWatcher, ISyncOperation> func)
        {
            binaryOperationCreator.TryAdd(type, new BinaryCreator(func, type));
        }

        /// <summary>
        /// Wraps a task from CloudOperationFactory in a LocalSyncOperation; a null task is rejected
        /// with NotSupportedException instead of producing an operation.
        /// </summary>
        private static ISyncOperation CreateLocalOperation(ICloudOperation ope, INEFSNode node)
        {
            if (ope == null)
            {
                throw new NotSupportedException("Not supported operation: " + ope);
            }
            return new LocalSyncOperation(node, ope);
        }

        /// <summary>
        /// Rename tasks get their own wrapper type; a null task throws ArgumentOutOfRangeException.
        /// </summary>
        private static ISyncOperation CreateLocalRenameOperation(ServerRenameOperation ope, INEFSNode node)
        {
            if (ope != null)
            {
                return new LocalRenameOperation(node, ope);
            }
            throw new ArgumentOutOfRangeException("ope must be a ServerRenameOperation");
        }

        /// <summary>
        /// Counterpart of CreateLocalOperation for tasks from LocalOperationFactory, which are
        /// wrapped in a CloudSyncOperation.
        /// </summary>
        private ISyncOperation CreateCloudOperation(ILocalOperation ope, INEFSNode node)
        {
            if (ope == null)
            {
                throw new NotSupportedException("Not supported operation: " + ope);
            }
            return new CloudSyncOperation(node, ope);
        }

        private void PrepareUnitaryLocalOperationCreator()
        {
            AddToUnitary(OperationType.本地新建文件夹, (node, watcher) => CreateCreateLocalNodeOperation(node, watcher));
            // The new path keeps the node's parent directory and swaps in a free conflict name,
            // e.g. C:\p\a.txt with no clashing sibling becomes C:\p\a_冲突.txt; files and folders
            // use different rename tasks.
            AddToUnitary(OperationType.本地修改节点名为冲突名, (node, watcher) =>
            {
                string newPath = Path.Combine(new DirectoryInfo(node.Path).Parent.FullName, GetConflictName(node));
                if (node.NodeType == NodeType.File)
                {
                    return CreateLocalRenameOperation(CloudOperationFactory.CreateRenameFileTask(node.Path, newPath, watcher), node);
                }
                return CreateLocalRenameOperation(CloudOperationFactory.CreateRenameFolderTask(node.Path, newPath, watcher), node);
            });
            AddToUnitary(OperationType.本地修改节点名为其他名称, (node, watcher) =>
            {
                string newPath = Path.Combine(new DirectoryInfo(node.Path).Parent.FullName, GetNewName(node));
                if (node.NodeType == NodeType.File)
                {
                    return CreateLocalRenameOperation(CloudOperationFactory.CreateRenameFileTask(node.Path, newPath, watcher), node);
                }
                return CreateLocalRenameOperation(CloudOperationFactory.CreateRenameFolderTask(node.Path, newPath, watcher), node);
            });
            AddToUnitary(OperationType.本地移动节点到未同步, (node, watcher) => CreateMoveToNoSyncNodeOperation(node, watcher));
            AddToUnitary(OperationType.本地节点删除, (node, watcher) => CreateDeleteLocalNodeOperation(node, watcher));
            // Lock and unlock do not branch on node kind; only the node path goes to the factory.
            AddToUnitary(OperationType.锁定本地文件, (node, watcher) => CreateLocalOperation(CloudOperationFactory.CreateLockFileTask(node.Path, watcher), node));
            AddToUnitary(OperationType.解锁本地文件, (node, watcher) => CreateLocalOperation(CloudOperationFactory.CreateUnlockFileTask(node.Path, watcher), node));
        }

        private void PrepareUnitaryCloudOperationCreator()
        {
            AddToUnitary(OperationType.云端文件更新, (node, watcher) =>
            {
                // The as cast gives null for any node that is not a RALRETOLocalFileNode, and
                // CreateUpdateCloudNodeOperation then fails when it reads from it.
                return CreateUpdateCloudNodeOperation(node as RALRETOLocalFileNode);
            });
            AddToUnitary(OperationType.获取NOSToken, (node, watcher) => CreateGetNOSTokenOperation(node));
            // The tree id comes from the controller's CloudTree, not from node.Tree, so the cloud
            // tree's id is sent along with the node's own id.
            AddToUnitary(OperationType.锁定云端文件, (node, watcher) => CreateCloudOperation(LocalOperationFactory.CreateLockFileTask(node.Tree.Controller.CloudTree.Id, node.Id, node.Path), node));
            AddToUnitary(OperationType.解锁云端文件, (node, watcher) => CreateCloudOperation(LocalOperationFactory.CreateUnLockFileTask(node.Tree.Controller.CloudTree.Id, node.Id, node.Path), node));
            AddToUnitary(OperationType.云端删除节点, (node, watcher) => CreateDeleteCloudNodeOperation(node));
        }

        private void PrepareBinaryLocalOperationCreator()
        {
            // In binary creators, node1 is the node that changed and node2 supplies the target:
            // the new name for a rename, or the destination folder for a move.
            AddToBinary(OperationType.本地修改节点重命名, (node1, node2, watcher) => CreateRenameLocalNodeOperation(node1, node2, watcher));
            AddToBinary(OperationType.本地节点移动, (node1, node2, watcher) => CreateMoveLocalNodeOperation(node1, node2, watcher));
        }

        private void PrepareBinaryCloudOperationCreator()
        {
            // The cloud-side binary creators ignore the watcher.
            AddToBinary(OperationType.云端节点改名, (node1, node2, watcher) => CreateRenameCloudNodeOperation(node1, node2));
            AddToBinary(OperationType.云端移动节点, (node1, node2, watcher) => CreateMoveCloudNodeOperation(node1, node2));
            AddToBinary(OperationType.云端新建节点, (node1, node2, watcher) => CreateNewCloudNodeOperation(node1, node2));
        }

        /// <summary>
        /// Only the builder that matches the node's kind is invoked, so a caller may pass null for
        /// a kind it never expects; any NodeType other than File or Folder throws.
        /// </summary>
        private ISyncOperation CreateLocalOperationForFileOrDirectory(INEFSNode node, Func<ICloudOperation> fileOpe, Func<ICloudOperation> folderOpe)
        {
            if (node.NodeType == NodeType.File)
            {
                return CreateLocalOperation(fileOpe(), node);
            }
            if (node.NodeType == NodeType.Folder)
            {
                return CreateLocalOperation(folderOpe(), node);
            }
            throw new ArgumentOutOfRangeException("The node to operate is neither a file or a folder. Node name: " + node.Name);
        }

        /// <summary>
        /// The order of tests matters: files first, then the tree root (the node that is its own
        /// Tree), then folders. A root whose NodeType is Folder therefore still goes to the project
        /// builder.
        /// </summary>
        private ISyncOperation CreateLocalOperationForFileOrDirectoryOrProject(INEFSNode node, Func<ICloudOperation> fileOpe, Func<ICloudOperation> folderOpe, Func<ICloudOperation> projectOpe)
        {
            if (node.NodeType == NodeType.File)
            {
                return CreateLocalOperation(fileOpe(), node);
            }
            if (ReferenceEquals(node, node.Tree))
            {
                return CreateLocalOperation(projectOpe(), node);
            }
            if (node.NodeType == NodeType.Folder)
            {
                return CreateLocalOperation(folderOpe(), node);
            }
            throw new ArgumentOutOfRangeException("The node to operate is neither a file or a folder. Node name: " + node.Name);
        }

        private ISyncOperation CreateCloudOperationForFileOrDirectory(INEFSNode node, Func<ILocalOperation> fileOpe, Func<ILocalOperation> folderOpe)
        {
            if (node.NodeType == NodeType.File)
            {
                return CreateCloudOperation(fileOpe(), node);
            }
            if (node.NodeType == NodeType.Folder)
            {
                return CreateCloudOperation(folderOpe(), node);
            }
            throw new ArgumentOutOfRangeException("The node to operate is neither a file or a folder. Node name: " + node.Name);
        }

        private ISyncOperation CreateCreateLocalNodeOperation(INEFSNode node, INEFSLocalWatcher watcher)
        {
            string path = node.Path;
            // Only the folder builder is supplied, so only a non-root folder yields an operation;
            // a file or the tree root reaches a null builder, and invoking it throws
            // NullReferenceException.
            return CreateLocalOperationForFileOrDirectoryOrProject(node, null,
                () => CloudOperationFactory.CreateNewFolderTask(path, node.CreationTimeUtcTicks, node.LastWriteTimeUtcTicks, watcher),
                null);
        }

        private ISyncOperation CreateDeleteLocalNodeOperation(INEFSNode node, INEFSLocalWatcher watcher)
        {
            string path = node.Path;
            // No project builder is given, so deleting the tree root reaches a null builder and
            // throws NullReferenceException.
            return CreateLocalOperationForFileOrDirectoryOrProject(node,
                () => CloudOperationFactory.CreateDeleteFileTask(path, watcher),
                () => CloudOperationFactory.CreateDeleteFolderTask(path, watcher),
                null);
        }

        private ISyncOperation CreateMoveLocalNodeOperation(INEFSNode node1, INEFSNode node2, INEFSLocalWatcher watcher)
        {
            // The destination is node2's path joined with node1's name, e.g. C:\p\a.txt moved into
            // C:\p\sub gives C:\p\sub\a.txt.
            return CreateLocalOperationForFileOrDirectory(node1,
                () => CloudOperationFactory.CreateMoveFileTask(node1.Path, Path.Combine(node2.Path, node1.Name), watcher),
                () => CloudOperationFactory.CreateMoveFolderTask(node1.Path, Path.Combine(node2.Path, node1.Name), watcher));
        }

        private ISyncOperation CreateRenameLocalNodeOperation(INEFSNode node1, INEFSNode node2, INEFSLocalWatcher watcher)
        {
            // Keeps node1's directory and takes node2's name, e.g. C:\p\a.txt with node2 named
            // b.txt gives C:\p\b.txt. For the tree root, the two nodes are passed as the local and
            // cloud trees instead.
            string directory = Path.GetDirectoryName(node1.Path);
            string newPath = Path.Combine(directory, node2.Name);
            return CreateLocalOperationForFileOrDirectoryOrProject(node1,
                () => CloudOperationFactory.CreateRenameFileTask(node1.Path, newPath, watcher),
                () => CloudOperationFactory.CreateRenameFolderTask(node1.Path, newPath, watcher),
                () => CloudOperationFactory.CreateRenameProjectTask(node1 as INEFSLocalTree, node2 as INEFSCloudTree));
        }

        private ISyncOperation CreateMoveToNoSyncNodeOperation(INEFSNode node, INEFSLocalWatcher watcher)
        {
            return CreateLocalOperationForFileOrDirectoryOrProject(node,
                () => CloudOperationFactory.CreateMoveFileToNoSyncTask(node.Path, watcher),
                () => CloudOperationFactory.CreateMoveFolderToNoSyncTask(node.Path, watcher),
                () => CloudOperationFactory.CreateMoveProjectToNoSyncFolderTask(node.Path, watcher));
        }

        /// <summary>
        /// node1 is the new local node, and node2 is the cloud folder that receives it, supplying
        /// the parent id and its tree's id for the upload.
        /// </summary>
        private ISyncOperation CreateNewCloudNodeOperation(INEFSNode node1, INEFSNode node2)
        {
            if (node1.NodeType == NodeType.File)
            {
                RALRETOLocalFileNode fileNode = node1 as RALRETOLocalFileNode;
                // Upload settings such as transfer size, NOS name, MD5 and the direct-upload flag
                // are read from the local file node, so node1 is expected to be a
                // RALRETOLocalFileNode.
                long transferSize = fileNode.TransferSize;
                return new CloudUpdateNodeOperation(node1, LocalOperationFactory.CreateUploadNewFileTask(node1.Path, node2.Tree.Id, node2.Id, transferSize, fileNode.NOSName, fileNode.CreationTimeUtcTicks, fileNode.LastWriteTimeUtcTicks, fileNode.DirectUpload, fileNode.MD5));
            }
            if (node1.NodeType == NodeType.Folder)
            {
                RALRETOLocalFolderNode folderNode = node1 as RALRETOLocalFolderNode;
                return new CloudUpdateNodeOperation(node1, LocalOperationFactory.CreateUploadNewFolderTask(node1.Path, node2.Id, node2.Tree.Id, folderNode.CreationTimeUtcTicks, folderNode.LastWriteTimeUtcTicks));
            }
            throw new ArgumentOutOfRangeException("The node to operate is neither a file or a folder. Node name: " + node1.Name);
        }

        private ISyncOperation CreateGetNOSTokenOperation(INEFSNode node1)
        {
            // An upload token is only issued for files; other kinds are logged as a warning and
            // then rejected with NotSupportedException.
            if (node1.NodeType == NodeType.File)
            {
                RALRETOLocalFileNode fileNode = node1 as RALRETOLocalFileNode;
                return new CloudGetNOSTokenOperation(node1, LocalOperationFactory.CreateGetUploadTokenTask(fileNode.CloudId, node1.Path, node1.Tree.Controller.CloudTree.Id, fileNode.Parent.CloudId));
            }
            CysaLiaLib.Utility.Log.GetDefaultLog().WarnFormat("The node to operate must be a file.Node: {0}", node1.Name);
            throw new NotSupportedException("The node to operate must be a file.Node. ");
        }

        private ISyncOperation CreateUpdateCloudNodeOperation(RALRETOLocalFileNode fileNode)
        {
            long transferSize = fileNode.TransferSize;
            string parentCloudId = fileNode.Parent.CloudId;
            // Builds an update of an existing cloud file, so the node's CloudId, Version and
            // ProjectID identify the remote copy, and the parent's CloudId locates it.
            return new CloudUpdateNodeOperation(fileNode, LocalOperationFactory.CreateUpdateFileTask(fileNode.Path, fileNode.CloudId, fileNode.Version, fileNode.ProjectID, parentCloudId, transferSize, fileNode.NOSName, fileNode.CreationTimeUtcTicks, fileNode.LastWriteTimeUtcTicks, fileNode.DirectUpload, fileNode.MD5));
        }

        private ISyncOperation CreateDeleteCloudNodeOperation(INEFSNode node)
        {
            // Uses the node's own tree id, id and parent id, and the Path is passed along as well.
            return CreateCloudOperationForFileOrDirectory(node,
                () => LocalOperationFactory.CreateDeleteFileTask(node.Tree.Id, node.Id, node.ParentId, node.Path),
                () => LocalOperationFactory.CreateDeleteFolderTask(node.Tree.Id, node.Id, node.ParentId, node.Path));
        }

        private ISyncOperation CreateRenameCloudNodeOperation(INEFSNode node1, INEFSNode node2)
        {
            // node1 is the node being renamed; node2 provides the new name and the path after the
            // rename.
            return CreateCloudOperationForFileOrDirectory(node1,
                () => LocalOperationFactory.CreateRenameFileTask(node1.Tree.Id, node1.Id, node2.Name, node1.Path, node2.Path),
                () => LocalOperationFactory.CreateRenameFolderTask(node1.Tree.Id, node1.Id, node2.Name, node1.Path, node2.Path));
        }

        private ISyncOperation CreateMoveCloudNodeOperation(INEFSNode node1, INEFSNode node2)
        {
            // The old parent comes from node1.ParentId, and the new parent is the CloudId of
            // node2's Parent, after casting node2 to RALRETOLocalNodeBase.
            return CreateCloudOperationForFileOrDirectory(node1,
                () => LocalOperationFactory.CreateMoveFileTask(node1.Tree.Id, node1.Id, node1.ParentId, (node2 as RALRETOLocalNodeBase).Parent.CloudId, node1.Path, node2.Path),
                () => LocalOperationFactory.CreateMoveFolderTask(node1.Tree.Id, node1.Id, node1.ParentId, (node2 as RALRETOLocalNodeBase).Parent.CloudId, node1.Path, node2.Path));
        }

        /// <summary>
        /// Tries Name_冲突, then Name_冲突1, Name_冲突2 and so on until no sibling under the parent
        /// matches, ignoring case; e.g. a folder docs with a sibling docs_冲突 gets docs_冲突1.
        /// </summary>
        public static string GetConflictName(INEFSNode localNode)
        {
            if (localNode.NodeType == NodeType.Folder)
            {
                string conflictName = localNode.Name + "_冲突";
                int index = 1;
                while ((localNode as RALRETOLocalNodeBase).Parent.Any(sibling => sibling.Name.Equals(conflictName, StringComparison.OrdinalIgnoreCase)))
                {
                    conflictName = localNode.Name + "_冲突" + index++;
                }
                return conflictName;
            }
            if (localNode.NodeType == NodeType.File)
            {
                // FileInfo only splits the name: for archive.tar.gz the base is archive.tar and
                // the extension is .gz, and a name with no extension gets an empty extension,
                // giving a_冲突.
                FileInfo fileInfo = new FileInfo(localNode.Name);
                string baseName = fileInfo.Name.Remove(fileInfo.Name.Length - fileInfo.Extension.Length);
                string conflictName = string.Format("{0}_冲突{1}", baseName, fileInfo.Extension);
                int index = 1;
                while ((localNode as RALRETOLocalNodeBase).Parent.Any(sibling => sibling.Name.Equals(conflictName, StringComparison.OrdinalIgnoreCase)))
                {
                    // The counter goes between the marker and the extension: a_冲突.txt, then
                    // a_冲突1.txt, a_冲突2.txt.
                    conflictName = string.Format("{0}_冲突{1}{2}", baseName, index++, fileInfo.Extension);
                }
                return conflictName;
            }
            // Any node kind other than File or Folder gets a plain Exception.
            throw new Exception("只有文件或文件夹能产生冲突名");
        }

        /// <summary>
        /// Starts at (1) with the counter at 2, e.g. a.txt next to an existing a(1).txt becomes
        /// a(2).txt; siblings are compared ignoring case.
        /// </summary>
        public static string GetNewName(INEFSNode localNode)
        {
            if (localNode.NodeType == NodeType.Folder)
            {
                string newName = localNode.Name + "(1)";
                int index = 2;
                while ((localNode as RALRETOLocalNodeBase).Parent.Any(sibling => sibling.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                {
                    newName = localNode.Name + "(" + index++ + ")";
                }
                return newName;
            }
            if (localNode.NodeType == NodeType.File)
            {
                FileInfo fileInfo = new FileInfo(localNode.Name);
                string baseName = fileInfo.Name.Remove(fileInfo.Name.Length - fileInfo.Extension.Length);
                string newName = string.Format("{0}(1){1}", baseName, fileInfo.Extension);
                int index = 2;
                while ((localNode as RALRETOLocalNodeBase).Parent.Any(sibling => sibling.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)))
                {
                    newName = string.Format("{0}({1}){2}", baseName, index++, fileInfo.Extension);
                }
                return newName;
            }
            // Any node kind other than File or Folder gets a plain Exception.
            throw new Exception("只有文件或文件夹能获取新名称");
        }
    }
}
