/*
 * Downloads one cloud file into the local sync folder. It first tries to stage the content in a
 * per-task temporary file without going to the network: by copying a local file with the same MD5
 * and length, then from a previously indexed temporary download. Only then does it fetch from the
 * server over HTTP. The staged file is checked against a snapshot of the cloud node's version, MD5
 * and length taken at the start of the run, and only then copied over the local node. The base
 * class runs RunInternal on its worker thread and turns exceptions into the failed state, so every
 * rejection here is signalled by throwing.
 */
using CysaLiaLib.Common;
using static CysaLiaLib.Entity.FactorySet;
using CysaLiaLib.Sync.FileTransfer;
using CysaLiaLib.Utility;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CysaLiaLib.Sync.FileTransfer
{

    /// <summary>
    /// 文件下载业务逻辑（文件节点：文件/文件快捷方式/文件版本）
    /// </summary>
    internal class FileDownloadTask : FileTransferTaskBase
    {
        public override TransferTaskType TaskType
        {
            get { return TransferTaskType.Down; }
        }

        /// <summary>
        /// Narrows the base node to the cloud file node through an `as` cast, so this is null if
        /// the task was built over another node type.
        /// </summary>
        public new INEFSCloudFileNode FileNode
        {
            get { return base.FileNode as INEFSCloudFileNode; }
        }

        private string _url = string.Empty;
        /// <summary>
        /// Snapshot of the cloud node's metadata, taken in RunInternal whenever the node's version
        /// differs from the captured one; until the first snapshot the version is 0, the hash empty
        /// and the times 0.
        /// </summary>
        private long _currentVersion = 0;
        private long _currentLength = 0;
        private string _currentMD5 = string.Empty;
        private long _currentCreationTime = 0L;
        private long _currentLastWriteTime = 0L;

        public FileDownloadTask(INEFSCloudFileNode fileNode, TransferOperationType transferType)
            : base(fileNode, transferType)
        {
            // The name is a fresh GUID plus the cloud file's extension under the temporary
            // download folder, fixed for the life of this task, so a later run of the same task
            // finds what an earlier run left there.
            this.TempFileName = Path.Combine(Common.PathHelper.TempDownloadPath, Guid.NewGuid().ToString() + new FileInfo(fileNode.Name).Extension);
        }

        /// <summary>
        /// Looks for local files whose content should equal the cloud file and copies a verified
        /// one into TempFileName, returning true on success. It returns false when the hash is
        /// empty, no candidate exists or every candidate fails the check. A full disk is rethrown
        /// as IOException so the whole task fails; any other error is only logged.
        /// </summary>
        private bool DownloadFromLocalFile(string fileName, string md5, long length)
        {
            try
            {
                IEnumerable<INEFSLocalFileNode> nodes = null;
                if ((!string.IsNullOrEmpty(md5))
                    && FileNode.Tree.LocalTree.GetNodeByMD5(md5, out nodes)
                    && nodes != null
                    && nodes.Count() > 0)
                {
                    // Keeps only candidates that came from the file system, have the expected
                    // length and are not flagged deleted, modified or being modified, because
                    // their content may no longer match the indexed hash.
                    nodes = nodes.Where(p => p.FromFileSystem 
                        && p.Length == length 
                        && (!p.OperationCode.HasFlag(OperationCode.Deleted))
                        && (!p.OperationCode.HasFlag(OperationCode.Modified))
                        && (!p.OperationCode.HasFlag(OperationCode.Modifying)));
                }

                if (nodes != null)
                {
                    foreach (var node in nodes)
                    {
                        // Each candidate is copied to its own intermediate name first, so a copy
                        // that fails verification never overwrites TempFileName.
                        string tempFileName = Path.Combine(Common.PathHelper.TempDownloadPath, Guid.NewGuid().ToString() + FileSystem.GetFileInfo(fileName).Extension);
                        FileSystem.CopyFile(node.Path, tempFileName, true);

                        string newMd5 = UtilityHelper.GetFileMD5(tempFileName);
                        // The copy is hashed again because the source may have changed between
                        // indexing and copying; a mismatch in hash or length discards that copy
                        // and tries the next candidate.
                        if (md5 != newMd5 
                            || length != FileSystem.GetFileInfo(tempFileName).Length)
                        {
                            FileSystem.DeleteFile(tempFileName);
                            continue;
                        }

                        // Moves only after verification passes and returns at once, so at most one
                        // candidate is used.
                        FileSystem.MoveFile(tempFileName, this.TempFileName, true);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("从本地复制文件失败，云端标识：{0}，路径：{1}，{2}", FileNode.Id, FileNode.Path, ex);

                // Disk-full errors end the task, since further candidates or a download would hit
                // the same limit.
                if (ExceptionHelper.GetDiskFullException(ex) != null)
                {
                    //磁盘空间已满，抛出异常结束任务
                    throw new IOException("磁盘空间已满", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Searches the "Index" folder for entries of the form md5|length|name that point to
        /// earlier partial or complete downloads of the same content. It copies the largest
        /// matching temporary file into TempFileName. In the shown code it returns false even after
        /// that copy, so RunInternal still goes on to the HTTP step.
        /// </summary>
        private bool DownloadFromTempFile(string fileName, string md5, long length)
        {
            try
            {
                string downloadIndexPath = Path.Combine(Common.PathHelper.TempDownloadPath, "Index");
                if (!Directory.Exists(downloadIndexPath))
                {
                    return false;
                }

                // For example md5 "abc" and length 1024 give the pattern "abc|1024|*".
                string filterFileName = string.Format("{0}|{1}|*", md5, length);
                string[] files = Directory.GetFiles(downloadIndexPath, filterFileName, System.IO.SearchOption.TopDirectoryOnly);
                if (files == null || files.Length < 1)
                {
                    return false;
                }

                // Starting at 1 means a referenced file of length 0 is never chosen, and among
                // several matches the longest wins; on equal lengths the later entry replaces the
                // earlier one.
                long selectedFileLength = 1;
                FileInfo selectedFileInfo = null;

                foreach (string file in files)
                {
                    // The index entry's own name carries the data, split into the hash, the
                    // decimal length and the name of the temporary file under TempDownloadPath;
                    // entries that do not split into exactly three parts are ignored.
                    string[] indexFileNames = FileSystem.GetName(file).Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    if (indexFileNames.Length != 3)
                        continue;

                    if (indexFileNames[0] != md5)
                        continue;

                    long lengthIndex = 0;
                    if (!long.TryParse(indexFileNames[1], out lengthIndex))
                        continue;

                    if (lengthIndex != length)
                        continue;

                    FileInfo tmpFinfo = new FileInfo(Path.Combine(Common.PathHelper.TempDownloadPath, indexFileNames[2]));
                    if (!tmpFinfo.Exists)
                        continue;

                    if (tmpFinfo.Length < selectedFileLength)
                        continue;

                    selectedFileInfo = tmpFinfo;
                    selectedFileLength = tmpFinfo.Length;
                }

                if (selectedFileInfo == null)
                    return false;

                // Overwrites TempFileName with the chosen file.
                FileSystem.CopyFile(selectedFileInfo.FullName, this.TempFileName, true);
            }
            catch (Exception ex)
            {
                LogError("离线增量下载失败，云端标识：{0}，路径：{1}，{2}", FileNode.Id, FileNode.Path, ex);

                if (ExceptionHelper.GetDiskFullException(ex) != null)
                {
                    //磁盘空间已满，抛出异常结束任务
                    throw new IOException("磁盘空间已满", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Decides whether the staged file may be copied to the local folder, throwing in every
        /// rejecting case so the base class marks the task failed. Rejections happen if either node
        /// is missing, deleted or no longer in its tree, if the cloud version moved on during the
        /// run, or if the hash or length differs from the snapshot. In the last two cases the
        /// temporary file is deleted first so the next run starts clean.
        /// </summary>
        private void CheckDownloadFile(RALRETOLocalFileNode localFileNode)
        {
            if (localFileNode == null || localFileNode.OperationCode.HasFlag(OperationCode.Deleted)
                || FileNode.OperationCode.HasFlag(OperationCode.Deleted)
                || !((INEFSTree<INEFSCloudNode>)FileNode.Tree).IsChild(FileNode)
                || !localFileNode.Tree.IsChild(FileNode.LocalNode))
            {
                //云端：文件下载完成，文件节点已删除，这里取消拷贝到本地的动作
                LogInfo("文件下载完成，但本地或云端文件节点已删除，云端标识：{0}，路径：{1}", FileNode.Id, FileNode.Path);

                throw new Exception("文件下载完成，但云端有更新，临时文件已删除，重新下载");
            }

            FileInfo tempFileInfo = new FileInfo(TempFileName);
            // Stored in the base MD5 property; CopyFileToLocal later writes this value to the
            // local node.
            MD5 = UtilityHelper.GetFileMD5(TempFileName);
            // An empty snapshot hash skips the hash comparison, leaving only the version and
            // length to decide.
            if (this._currentVersion == FileNode.Version
                && (string.IsNullOrEmpty(this._currentMD5) || this._currentMD5 == MD5)
                && this._currentLength == tempFileInfo.Length)
            {
                LogInfo("文件下载完成，云端标识：{0}，MD5-SIZE：{1}-{2}，临时路径：{3}，本地路径：{4}",
                    FileNode.Id, MD5, this._currentLength, TempFileName, FileNode.Path);
            }
            else if ((string.IsNullOrEmpty(this._currentMD5) || this._currentMD5 == MD5)
                && this._currentLength == tempFileInfo.Length)
            {
                // The content matches the snapshot but the cloud node now has a newer version, so
                // this copy is discarded rather than written over the local file.
                LogInfo("文件下载完成，且校验通过，但云端版本有更新，云端标识：{0}，MD5-SIZE-VERSION：{1}-{2}-{3}，临时路径：{4}，本地路径：{5}",
                    FileNode.Id, FileNode.MD5, FileNode.Length, FileNode.Version, TempFileName, FileNode.Path);

                FileSystem.DeleteFile(TempFileName);
                throw new Exception("文件下载完成，但云端有更新，临时文件已删除，重新下载");
            }
            else
            {
                // The hash or the length differs from the snapshot.
                LogInfo("文件下载完成，但MD5或大小不一致，云端标识：{0}，云端MD5-SIZE：{1}-{2}，本地MD5-SIZE：{3}-{4}，临时路径：{5}，本地路径：{6}",
                    FileNode.Id, this._currentMD5, this._currentLength, MD5, tempFileInfo.Length, TempFileName, FileNode.Path);

                FileSystem.DeleteFile(TempFileName);
                throw new Exception("文件下载完成，但MD5校验不通过，临时文件已删除，重新下载");
            }
        }

        /// <summary>
        /// Replaces the local file with the verified temporary file and records the transferred
        /// version, hash and size on the local node. Deleted, modified or in-progress local nodes
        /// are refused so local edits are not overwritten. A temporarily cleared read-only
        /// attribute is restored on both success and failure. Errors are rethrown as IOException
        /// for a full disk or wrapped otherwise, so the task fails.
        /// </summary>
        private void CopyFileToLocal(RALRETOLocalFileNode localFileNode)
        {
            bool restoreReadOnly = false;
            try
            {
                if (localFileNode.OperationCode.HasFlag(OperationCode.Deleted))
                {
                    throw new Exception("本地文件操作状态："+localFileNode.OperationCode);
                }

                if (localFileNode.OperationCode.HasFlag(OperationCode.Modified)
                    || localFileNode.OperationCode.HasFlag(OperationCode.Modifying))
                {
                    throw new Exception("本地文件操作状态：" + localFileNode.OperationCode);
                }

                string targetPath = localFileNode.Path;

                //从文件系统产生的节点，如果原始属性为ReadOnly，这里先临时移除属性
                if (localFileNode.FromFileSystem
                    && FileSystem.FileExists(localFileNode.Path)
                    && localFileNode.Info.Attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    // Clears read-only so the overwrite can succeed; restoreReadOnly makes both
                    // the success path and the catch block put it back.
                    localFileNode.SetReadOnly(false);
                    restoreReadOnly = true;
                }

                // Only DownloadNew copies without overwriting; if a file with that name already
                // exists it is overwritten anyway, with a warning.
                bool overWrite = this.TransferType != TransferOperationType.DownloadNew;
                if (!overWrite && File.Exists(targetPath))
                {
                    LogWarn("新文件下载，但本地已存在同名文件，覆盖之，云端标识：{0}，本地路径：{1}", FileNode.Id, localFileNode.Path);
                    overWrite = true;
                }

                // The copy goes through the tree's file watcher and stamps the cloud creation and
                // last-write times, which are UTC ticks from the snapshot.
                localFileNode.Tree.FileWatcher.FileCopy(TempFileName, targetPath,
                    new DateTime(this._currentCreationTime, DateTimeKind.Utc),
                    new DateTime(this._currentLastWriteTime, DateTimeKind.Utc),
                    overWrite);

                //拷贝成功后，更新本地节点文件信息
                localFileNode.Update(RALRETOWatcher.RALRETOFileInfo.Create(targetPath));

                if (restoreReadOnly)
                {
                    //文件拷贝后置回原始ReadOnly属性
                    localFileNode.SetReadOnly(true);
                }

                //更新版本号，以避免每次启动都触发下载逻辑
                localFileNode.TransferVersion = this._currentVersion;
                // This.MD5 is the hash computed in CheckDownloadFile, so the node records what was
                // actually written.
                localFileNode.MD5 = this.MD5;
                localFileNode.TransferSize = this._currentLength;

                LogInfo("文件拷贝到同步盘，云端标识：{0}，本地路径：{1}", FileNode.Id, localFileNode.Path);
                try
                {
                    // A failed cleanup is ignored because the local file is already in place;
                    // Dispose tries the deletion again.
                    FileSystem.DeleteFile(TempFileName);
                }
                catch
                {
                    ;
                }
            }
            catch (Exception ex)
            {
                // The log keeps only the message; the full exception goes to the caller as the
                // inner exception.
                LogError("文件下载成功后复制到本地失败，云端标识：{0}，本地路径：{1}，原因：{2}", FileNode.Id, localFileNode.Path, ex.Message);
                if (restoreReadOnly)
                {
                    //复制失败，置回原始ReadOnly属性
                    localFileNode.SetReadOnly(true);
                }

                if (ExceptionHelper.GetDiskFullException(ex) != null)
                {
                    //磁盘空间已满，抛出异常结束任务
                    throw new IOException("磁盘空间已满", ex);
                }
                else
                {
                    throw new Exception("文件下载成功后复制到本地失败", ex);
                }
            }
        }

        /// <summary>
        /// Runs the download in phases and returns quietly between phases when the run context asks
        /// to stop. The phases are: snapshot, local copy, index copy, HTTP download, verification,
        /// then copy to the local folder. A quiet return leaves the state to the base class, which
        /// then does not mark the task complete.
        /// </summary>
        protected override void RunInternal(RunContext context)
        {
            #region 检查是否支持断点续传
            if (context.NeedStop)
                return;

            // A temporary file left by an earlier run of this task counts as complete for now; the
            // version check below and the length check before the download can overturn that.
            bool downComplete = FileSystem.FileExists(TempFileName);

            // A new cloud version invalidates anything staged for the old one, so the snapshot is
            // refreshed and the old temporary file is deleted.
            if (this._currentVersion != FileNode.Version)
            {
                this._currentVersion = FileNode.Version;
                this._currentLength = FileNode.Length;
                this._currentMD5 = FileNode.MD5;
                this._currentLastWriteTime = FileNode.LastWriteTimeUtcTicks;
                this._currentCreationTime = FileNode.CreationTimeUtcTicks;
                if (downComplete)
                {
                    downComplete = false;
                    FileSystem.DeleteFile(TempFileName);
                }
            }
            #endregion

            #region 检查是否可以在本地复制文件

            if (context.NeedStop)
                return;

            // Without a known hash and a positive length no local copy can be verified, so empty
            // files and files with an unknown hash go straight to the server.
            if (!downComplete && !string.IsNullOrEmpty(this._currentMD5) && this._currentLength > 0)
            {
                downComplete = DownloadFromLocalFile(FileNode.Path, this._currentMD5, this._currentLength);
            }

            #endregion

            #region 检查是否可以增量下载

            if (context.NeedStop)
                return;

            if (!downComplete && !string.IsNullOrEmpty(this._currentMD5) && this._currentLength > 0)
            {
                downComplete = DownloadFromTempFile(FileNode.Path, this._currentMD5, this._currentLength);
            }

            #endregion

            #region 找不到文件节点对应的文件，下载
            if (context.NeedStop)
                return;

            // Downloads when nothing is staged yet, or when the staged file is shorter than the
            // snapshot length, such as a partial earlier download.
            if (!downComplete || new FileInfo(TempFileName).Length < this._currentLength)
            {
                //获取下载路径
                string url = GetUrl();

                // Assigned to the base property so that Progress, Pause and Dispose can read and
                // cancel the running transfer.
                IFileTransfer fileTransfer = this.FileTransfer = (new NosHttpDownloadFile(url, TempFileName));
                using (fileTransfer)
                {
                    this.FileTransfer.Transfer();
                }
            }
            #endregion

            if (context.NeedStop)
                return;

            // The `as` cast yields null for another local node type, which CheckDownloadFile
            // rejects by throwing.
            RALRETOLocalFileNode localFileNode = FileNode.LocalNode as RALRETOLocalFileNode;
            CheckDownloadFile(localFileNode);

            if (context.NeedStop)
                return;

            CopyFileToLocal(localFileNode);
        }

        /// <summary>
        /// 获取下载链接
        /// </summary>
        /// <returns></returns>
        private string GetUrl()
        {
            // Requests the file URL from a new session and blocks on the task. A failure therefore
            // arrives as an AggregateException, which the base class unwraps. The result is
            // unescaped before use.
            var session = ComFactory.CreateSession();
            var task = session.GetURLOfFile(FileNode.Tree.Id, FileNode.Id);
            task.Wait();
            return Uri.UnescapeDataString(task.Result);
        }

    }
}
