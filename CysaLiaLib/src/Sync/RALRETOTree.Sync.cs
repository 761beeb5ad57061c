/*
 * FileAnalyzeTask decides, for one local file node, which FileAnalyzeResult applies: 合并, 直接上传, 冲突
 * or 暂不处理. Analyze() takes the linked-pair branch when the local node has a cloud node, and
 * otherwise the branch that looks a cloud node up by name in the parent's cloud folder. Both
 * branches compare length, times and MD5, then ask the server for file history and the last
 * operator before deciding. The decision, together with an MD5 string and a version, goes to a
 * single callback, and an exception thrown inside Analyze() is reported as 失败.
 * RALRETOTreeEventArgs carries one node change for tree events.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using CysaLiaLib.Entity;
using CysaLiaLib.Connection.BIM;
using CysaLiaLib.Common;
using CysaLiaLib.Utility;
using CysaLiaLib.RALRETOWatcher;
using static CysaLiaLib.Entity.FactorySet;

namespace CysaLiaLib.Sync
{
    /// <summary>
    /// 文件分析任务
    /// </summary>
    public class FileAnalyzeTask
    {
        /// <summary>
        /// Callback arguments, in order: local node, chosen cloud node, result, MD5 (which can be
        /// empty even after hashing), version, and exception.
        /// </summary>
        private Action<INEFSLocalFileNode, INEFSCloudFileNode, FileAnalyzeResult, string, long, Exception> _callback;

        /// <summary>
        /// 文件名称
        /// </summary>
        public string FileName
        {
            // Read through LocalFileNode on every call, so it follows renames and moves.
            get { return LocalFileNode.Path; }
        }

        internal INEFSLocalFileNode LocalFileNode { get; private set; }

        internal FileAnalyzeTask(INEFSLocalFileNode localFileNode, Action<INEFSLocalFileNode, INEFSCloudFileNode, FileAnalyzeResult, string, long, Exception> callback)
        {
            LocalFileNode = localFileNode;
            _callback = callback;
        }

        internal void Analyze()
        {
            INEFSLocalFileNode localFileNode = null;
            INEFSCloudFileNode cloudFileNode = null;
            try
            {
                localFileNode = LocalFileNode;
                // Dereferenced inside the try, so a null LocalFileNode is reported as 失败 with a
                // null cloud node instead of escaping.
                cloudFileNode = localFileNode.CloudNode;
                if (localFileNode != null && cloudFileNode != null)
                {
                    Analyze(localFileNode, cloudFileNode);
                }
                else
                {
                    Analyze(localFileNode);
                }
            }
            catch (Exception ex)
            {
                Callback(cloudFileNode, FileAnalyzeResult.失败, string.Empty, 0, ex);
            }
        }

		/// <summary>
		/// Linked pair. Without a cloud MD5: equal length and both times give 合并 without hashing,
		/// and equal versions give 直接上传 at the local version. Otherwise the local file is hashed
		/// and matched against history. For example, local version 3 against cloud version 5, with
		/// history version 4 matching the hash, gives 合并 at version 4. Failing that, the last
		/// operator decides between 直接上传 and 冲突. With a cloud MD5, the file is hashed first, and a
		/// matching hash and length gives 合并.
		/// </summary>
		internal void Analyze(INEFSLocalFileNode localFileNode, INEFSCloudFileNode cloudFileNode)
		{
			if (!localFileNode.Tree.IsChild(localFileNode))
			{
				Callback(cloudFileNode, FileAnalyzeResult.暂不处理, string.Empty, 0, new InvalidOperationException("本地节点被移除，停止分析：" + localFileNode.Path));
				return;
			}
			if (!cloudFileNode.Tree.IsChild(cloudFileNode))
			{
				Callback(cloudFileNode, FileAnalyzeResult.暂不处理, string.Empty, 0, new InvalidOperationException("云端节点被移除，停止分析：" + localFileNode.Path));
				return;
			}
			if (string.IsNullOrEmpty(cloudFileNode.MD5))
			{
				if (localFileNode.Length == cloudFileNode.Length && localFileNode.CreationTimeUtcTicks == cloudFileNode.CreationTimeUtcTicks && localFileNode.LastWriteTimeUtcTicks == cloudFileNode.LastWriteTimeUtcTicks)
				{
					Callback(cloudFileNode, FileAnalyzeResult.合并, string.Empty, cloudFileNode.Version);
					return;
				}
				if (localFileNode.Version == cloudFileNode.Version)
				{
					Callback(cloudFileNode, FileAnalyzeResult.直接上传, string.Empty, localFileNode.Version);
					return;
				}
				// The local hash is computed only after the cheaper length, time and version
				// checks have failed.
				string fileMD = UtilityHelper.GetFileMD5(localFileNode.Path);
				FileVersionInfo hisFileVersion = GetHisFileVersion(cloudFileNode, fileMD, localFileNode.Length);
				if (hisFileVersion != null)
				{
					Callback(cloudFileNode, FileAnalyzeResult.合并, fileMD, hisFileVersion.version);
					return;
				}
				// The server is queried synchronously. Only when this user made the last change is
				// the local file uploaded over the cloud version.
				if (FileLastOperatorIsMe(cloudFileNode))
				{
					Callback(cloudFileNode, FileAnalyzeResult.直接上传, fileMD, cloudFileNode.Version);
				}
				else
				{
					Callback(cloudFileNode, FileAnalyzeResult.冲突, string.Empty, localFileNode.Version);
				}
			}
			else
			{
				// A cloud MD5 exists, so the local file is always read and hashed before any other
				// check.
				string fileMD2 = UtilityHelper.GetFileMD5(localFileNode.Path);
				if (fileMD2 == cloudFileNode.MD5 && localFileNode.Length == cloudFileNode.Length)
				{
					Callback(cloudFileNode, FileAnalyzeResult.合并, fileMD2, cloudFileNode.Version);
					return;
				}
				if (localFileNode.Version == cloudFileNode.Version)
				{
					Callback(cloudFileNode, FileAnalyzeResult.直接上传, fileMD2, localFileNode.Version);
					return;
				}
				FileVersionInfo hisFileVersion2 = GetHisFileVersion(cloudFileNode, fileMD2, localFileNode.Length);
				if (hisFileVersion2 != null)
				{
					Callback(cloudFileNode, FileAnalyzeResult.合并, fileMD2, hisFileVersion2.version);
					return;
				}
				if (FileLastOperatorIsMe(cloudFileNode))
				{
					Callback(cloudFileNode, FileAnalyzeResult.直接上传, fileMD2, cloudFileNode.Version);
				}
				else
				{
					Callback(cloudFileNode, FileAnalyzeResult.冲突, fileMD2, localFileNode.Version);
				}
			}
		}

/// <summary>
/// Unlinked local file. The cloud counterpart is looked up by name in the parent folder's cloud
/// node, so a parent without a cloud link defers the file.
/// </summary>
internal void Analyze(INEFSLocalFileNode localFileNode)
{
	if (!localFileNode.Tree.IsChild(localFileNode))
	{
		// 本地文件节点不在树里
		Callback(null, FileAnalyzeResult.暂不处理, string.Empty, 0, new InvalidOperationException("本地节点被移除，停止分析：" + localFileNode.Path));
		return;
	}
	if (localFileNode.Parent == null || localFileNode.Parent.CloudNode == null)
	{
		// 本地文件的父节点为空或未关联到云端节点
		Callback(null, FileAnalyzeResult.暂不处理, string.Empty, 0, new InvalidOperationException(string.Format("本地节点的父节点为空或未关联到云端节点：{0}", localFileNode.Path)));
		return;
	}
	// 根据当前文件节点的名称，获取父节点中的云端文件节点
	INEFSCloudNode cloudNodeByName = localFileNode.Parent.CloudNode.GetNodeByName<INEFSCloudNode>(localFileNode.Name);
	if (cloudNodeByName == null)
	{
		// 云端不存在，直接上传
		Callback(null, FileAnalyzeResult.直接上传, string.Empty, 0);
		return;
	}
	// A cloud folder with the same name is reported for upload only when that folder is unlinked,
	// or its local node has no rename, move or delete pending; otherwise it is reported as
	// 暂不处理.
	if (cloudNodeByName.NodeType == NodeType.Folder)
	{
		// 云端为目录，直接上传
		if (string.IsNullOrEmpty(cloudNodeByName.LocalId) || cloudNodeByName.LocalNode == null || (cloudNodeByName.LocalNode.OperationCode & (OperationCode.Renamed | OperationCode.Moved | OperationCode.Deleted)) == OperationCode.None)
		{
			Callback(null, FileAnalyzeResult.直接上传, string.Empty, 0);
		}
		else Callback(null, FileAnalyzeResult.暂不处理, string.Empty, 0);
	}
	else if (string.IsNullOrEmpty(cloudNodeByName.LocalId))
	{
		// Reached only for a non-folder cloud node that no local node has claimed.
		INEFSCloudFileNode cloudFileNode = cloudNodeByName as INEFSCloudFileNode;
		// 判断本地文件和云端文件是否其实是同一个，可能是当时上传的时候因为某些原因没有拿到接口返回的标记内容 = 暂时是本地文件却找不到关联的云端文件，需要使用MD5作为判断（因为MD5值一样就可能是同一个文件，几乎不会重复）
		string fileMD = UtilityHelper.GetFileMD5(localFileNode.Path);
		// Matches when the MD5 and the length agree. When the cloud has no MD5, the length and
		// both times must all agree instead.
		if ((fileMD == cloudFileNode.MD5 && localFileNode.Length == cloudFileNode.Length) || (string.IsNullOrEmpty(cloudFileNode.MD5) && localFileNode.Length == cloudFileNode.Length && localFileNode.CreationTimeUtcTicks == cloudNodeByName.CreationTimeUtcTicks && localFileNode.LastWriteTimeUtcTicks == cloudNodeByName.LastWriteTimeUtcTicks))
		{	// 本地和云端的文件HASH值一样，再合并
			Callback(cloudFileNode, FileAnalyzeResult.合并, string.Empty, cloudFileNode.Version);
			return;
		}
		// A cloud file marked Junk is ignored, and the local file is uploaded as new.
		if (cloudFileNode.AntiSpamStatus == CysaLiaLib.Connection.BIM.ResourceAntiSpamStatus.Junk)
		{	// 文件标记为垃圾，直接上传
			Callback(null, FileAnalyzeResult.直接上传, string.Empty, 0);
			return;
		}
		// 从云端获取文件的版本历史版本，看是否有匹配的历史版本，匹配上则合并，否则
		FileVersionInfo hisFileVersion = GetHisFileVersion(cloudFileNode, fileMD, localFileNode.Length);
		if (hisFileVersion != null)
		{
			// 有匹配的历史版本，合并
			Callback(cloudNodeByName as INEFSCloudFileNode, FileAnalyzeResult.合并, fileMD, hisFileVersion.version);
			return;
		}
		// 当时上传却没能拿到版本，上次操作人为本人还是其他用户，文件HASH值又不匹配
		if (FileLastOperatorIsMe(cloudFileNode))
		{ // 云端的上次操作人是自己，直接上传，覆盖
			Callback(cloudFileNode, FileAnalyzeResult.直接上传, string.Empty, cloudFileNode.Version);
		}
		else
		{	// 上次操作人为其他用户，与云端有冲突
			Callback(cloudFileNode, FileAnalyzeResult.冲突, fileMD, 0);
		}
	}
	else
	{	// 云端文件已关联本地节点，暂不处理
		// The cloud file is already linked to another local node, so this one is deferred.
		Callback(cloudNodeByName as INEFSCloudFileNode, FileAnalyzeResult.暂不处理, string.Empty, 0);
	}
}



        /// <summary>
        /// 判断文件版本信息的最后操作人是否为用户本人
        /// </summary>
        /// <param name="cloudFileNode"></param>
        /// <returns>true：文件版本信息的最后操作人是用户本人；false：文件版本信息的最后操作人不是用户本人</returns>
        private bool FileLastOperatorIsMe(INEFSCloudFileNode cloudFileNode)
        {
            // Blocking server call. If lastOptUser is null the result is false, which leads
            // callers to report 冲突.
            Resource resource = ComFactory.CreateSession().GetResourceSync(cloudFileNode.Tree.Id, cloudFileNode.Id);
            return resource.lastOptUser != null && resource.lastOptUser.userId == GlobalResources.CurrentUser.user_id;
        }

        /// <summary>
        /// 获取文件的历史版本。
        /// </summary>
        /// <param name="cloudFileNode">云端文件节点对象。</param>
        /// <param name="md5">文件的MD5值。</param>
        /// <param name="length">文件的长度（大小）。</param>
        /// <returns>匹配MD5值和长度的文件版本信息；如果都不匹配，则返回 <code>null</code>。</returns>
        private FileVersionInfo GetHisFileVersion(INEFSCloudFileNode cloudFileNode, string md5, long length)
        {
            // Returns the first history entry whose md5 and size both match, or null when the
            // history call returns null or nothing matches.
            return ComFactory.CreateSession().GetFileHistory(cloudFileNode.Tree.Id, cloudFileNode.Id)?.FirstOrDefault(p => p.md5 == md5 && p.size == length);
        }

		private void Callback(INEFSCloudFileNode cloudNode, FileAnalyzeResult result, string md5, long version, Exception exception = null)
		{
			// Always passes the task's LocalFileNode. Without a callback, results are silently
			// dropped.
			if (_callback != null)
			{
				_callback(LocalFileNode, cloudNode, result, md5, version, exception);
			}
		}
	}

    /// <summary>
    /// Carries one node change. Fields other than EventType, Type and Id are meaningful only for
    /// the event types named in their own docs.
    /// </summary>
    public class RALRETOTreeEventArgs : EventArgs
    {
        ///<summary>
        /// 节点改变事件类型
        /// </summary>
        public NodeChangedEventType EventType { get; private set; }
        ///<summary>
        /// 改变的节点类型
        /// </summary>
        public NodeType Type { get; private set; }
        ///<summary>
        /// 改变的节点的标识
        /// </summary>
        public string Id { get; private set; }
        ///<summary>
        /// 改变前节点的本地完整路径，仅当EventType为Changed时有效
        /// </summary>
        public string OldFullName { get; private set; }
        ///<summary>
        /// 改变节点的本地完整路径，仅当EventType为Created或Changed时有效
        /// </summary>
        public string LocalFullName { get; private set; }
        ///<summary>
        /// 改变节点的云端完整路径，仅当EventType为Created或Changed时有效
        /// </summary>
        public string CloudFullName { get; private set; }
        ///<summary>
        /// 改变的本地节点的操作代码，仅当EventType为Created或Changed时有效
        /// </summary>
        public OperationCode OperationCode { get; private set; }
        ///<summary>
        /// 改变的节点的同步状态，仅当EventType为Created或Changed时有效
        /// </summary>
        public SyncStatus SyncStatus { get; private set; }
        ///<summary>
        /// 改变的节点是否被锁定，仅当EventType为Created或Changed时有效
        /// </summary>
        public bool Locked { get; private set; }
        /// <summary>
        /// 初始化一个NEFSTreeEventArg的新实例
        /// </summary>
        /// <param name="eventType">节点改变事件类型</param>
        /// <param name="type">改变的节点类型</param>
        /// <param name="id">改变的节点的标识</param>
        /// <param name="localFullName">改变的本地节点的本地完整路径</param>
        /// <param name="cloudFullName">改变节点的云端完整路径</param>
        /// <param name="operationCode">改变的本地节点的操作代码</param>
        /// <param name="syncStatus">改变的节点的同步状态</param>
        /// <param name="locked">改变的节点是否被锁定</param>
        public RALRETOTreeEventArgs(NodeChangedEventType eventType, NodeType type, string id, string oldFullName, string localFullName, string cloudFullName, OperationCode operationCode, SyncStatus syncStatus, bool locked)
        {
            EventType = eventType;
            Type = type;
            Id = id;
            OldFullName = oldFullName;
            LocalFullName = localFullName;
            CloudFullName = cloudFullName;
            OperationCode = operationCode;
            SyncStatus = syncStatus;
            Locked = locked;
        }
    }
}
