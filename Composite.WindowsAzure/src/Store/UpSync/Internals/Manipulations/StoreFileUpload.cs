using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;


namespace Composite.WindowsAzure.Store.UpSync.Internals.Manipulations
{
	internal class StoreFileUpload : StoreFileManipulationBase, IRenameImpactedManipulation, IUpSyncFileDownload
	{
		private RenameManager _renameManager;
		private readonly string _sourceFilePath;

		public StoreFileUpload(string path, string sourceFullPath)
			: base(path)
		{
			_sourceFilePath = sourceFullPath;
		}

		public override void Execute(IStoreAccess storeAccess)
		{
			// The stream is opened only when the store asks for it, so the rename lookup uses the
			// renames that apply at upload time.
			Func<Stream> streamProvider = GetSourceFileStream;

			storeAccess.UploadFile(Path, streamProvider, null);
		}

		private Stream GetSourceFileStream()
		{
			string sourceFilePath = GetVerifiedSourceFullPath();

			if (sourceFilePath == null)
			{
				// Occurs if a file has been uploaded to us, but then deleted before we get to it in the queue.
				return null;
			}

			try
			{
				// Sharing write and delete lets other processes keep editing or removing the file
				// during the upload.
				return new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
			}
			catch (IOException)
			{
				// Occurs if a file has been uploaded to us, but then deleted before we get to it in the queue.
				return null;
			}
		}

		private string GetVerifiedSourceFullPath()
		{
			// Waits at most about 250 ms (10 tries of 25 ms) for a pending rename to show up on
			// disk, then gives up with null.
			const int tries = 10;

			var iteration = tries;

			string sourceFilePath = null; 

			while (iteration-- > 0)
			{
				var actualPath = _renameManager.ApplySourcePathRenames(_sourceFilePath);

				if (File.Exists(actualPath))
				{
					sourceFilePath = actualPath;
					break;
				}

				Thread.Sleep(25); // Wait a little bit while the rename is resolving
			}

			return sourceFilePath;
		}

		public void RegisterRenameManager(RenameManager renameManager)
		{
			_renameManager = renameManager;
		}

		public string DownloadPath { get { return Path; } }
	}
}
