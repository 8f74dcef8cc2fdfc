/*
 * Holds an edited byte sequence as a doubly linked chain of blocks, each a window (DataOffset,
 * DataLength) onto a shared byte array or file, with an empty first block at the head. Reads and
 * edits take an address into the whole chain and walk Next, subtracting each block's Length until
 * they reach the block that owns the address. Edits split, trim or link blocks instead of copying
 * bytes. Each edit returns a MappedDataResult holding the owning block's ID and the sub-operation,
 * which UnDoOperation uses to reverse it. This relies on the chain being as that edit left it, so
 * results are undone newest first. Write streams the chain's bytes into an output file.
 */
using System.Windows.Forms;

namespace Miyabi {
	internal class MappedDataAbortSearchingException: Exception {
		public MappedDataAbortSearchingException() { }
	}

	/// <summary>
	/// Thrown by Write when IsAbortSaving is set, which ends the save between two buffers.
	/// </summary>
	internal class MappedDataAbortSavingException: Exception {
		public MappedDataAbortSavingException() { }
	}

	/// <summary>
	/// First is the enum's zero value, so MappedDataFirstBlock, which never assigns Type, reports
	/// First.
	/// </summary>
	internal enum MappedDataBlockType {
		First,
		Memory,
		File
	}

	internal abstract class MappedDataBlock: IDisposable {
		/// <summary>
		/// Shared by all blocks so that IDs come from one counter starting at 0; results use the ID
		/// to find their block again.
		/// </summary>
		private static readonly object _MaxIDLockObject = new();
		private static long _MaxID = 0;
		/// <summary>
		/// Keeps a seek and the read that follows it together on the shared ReadStream; RemoveAll
		/// also holds it while unlinking and disposing.
		/// </summary>
		private readonly object ReadStreamLockObject = new();
		internal readonly long ID;
		/// <summary>
		/// DataOffset and DataLength select the part of BaseData that this block contributes to the
		/// chain.
		/// </summary>
		private protected long DataLength;
		private protected long DataOffset;
		/// <summary>
		/// Write checks it once per buffer and throws MappedDataAbortSavingException when it is
		/// set.
		/// </summary>
		internal bool IsAbortSaving;

		private protected abstract Stream ReadStream { get; }
		/// <summary>
		/// Byte array or file path behind the window; pieces split off by CreateMappedDataBlock
		/// reuse it and so read the same source.
		/// </summary>
		private protected object BaseData { get; }
		internal abstract MappedDataBlockType Type { get; }
		internal long Offset => DataOffset;
		internal long Length => DataLength;
		/// <summary>
		/// Head of the chain, passed on to every block created from this one.
		/// </summary>
		internal MappedDataBlock First { get; set; }
		internal MappedDataBlock? Prev { get; set; }
		internal MappedDataBlock? Next { get; set; }

		private protected abstract MappedDataBlock CreateMappedDataBlock(object BaseData, long DataOffset, long DataLength);
		private protected abstract Stream GetReadStreamForWriting();

		private protected MappedDataBlock() {
			First = this;
			ID = GetNewID();
		}

		private protected MappedDataBlock(MappedDataBlock First, object BaseData) {
			this.First = First;
			ID = GetNewID();
			this.BaseData = BaseData;
		}

		public static long GetNewID() {
			lock(_MaxIDLockObject) {
				return _MaxID++;
			}
		}

		public static long GetMaxID() {
			return _MaxID;
		}

		/// <summary>
		/// Recurses until the address falls inside a block. Example: lengths 0 (first), 10, 5 and
		/// address 12 go to the 10-block as 12, then to the 5-block as 2, which reads byte
		/// DataOffset+2.
		/// </summary>
		internal int this[long AddressBlockOffset] {
			get {
				if(Length == 0 || Length <= AddressBlockOffset) {
					return Next[AddressBlockOffset - Length];
				}

				lock(ReadStreamLockObject) {
					if(ReadStream.Position != DataOffset + AddressBlockOffset) {
						ReadStream.Seek(DataOffset + AddressBlockOffset, SeekOrigin.Begin);
					}

					return ReadStream.ReadByte();
				}
			}
		}

		/// <summary>
		/// Puts the new block between Prev and this one, so this block must already have a Prev.
		/// </summary>
		internal void AddBefore(MappedDataBlock NewMappedDataBlock) {
			MappedDataBlock? PrevMappedDataBlock = Prev;
			PrevMappedDataBlock.Next = NewMappedDataBlock;
			NewMappedDataBlock.Prev = PrevMappedDataBlock;
			Prev = NewMappedDataBlock;
			NewMappedDataBlock.Next = this;
		}

		/// <summary>
		/// Puts the new block right after this one, so a second call places its block in front of
		/// the one added before.
		/// </summary>
		internal void AddAfter(MappedDataBlock NewMappedDataBlock) {
			if(Next != null) {
				MappedDataBlock NextMappedDataBlock = Next;
				NextMappedDataBlock.Prev = NewMappedDataBlock;
				NewMappedDataBlock.Next = NextMappedDataBlock;
			}

			Next = NewMappedDataBlock;
			NewMappedDataBlock.Prev = this;
		}

		/// <summary>
		/// Zeroes the window so that Length reads 0, then closes the read stream; any exception
		/// from closing is swallowed.
		/// </summary>
		public void Dispose() {
			try {
				DataLength = 0;
				DataOffset = 0;

				if(ReadStream != null) {
					ReadStream.Close();
					ReadStream.Dispose();
				}
			} catch {
			}
		}

		internal void Remove() {
			Prev.Next = Next;

			if(Next != null) {
				Next.Prev = Prev;
			}

			Prev = null;
			Next = null;
		}

		/// <summary>
		/// Recurses to the tail first, so blocks are unlinked from back to front and only the first
		/// block remains; recursion depth equals chain length.
		/// </summary>
		internal void RemoveAll() {
			Next?.RemoveAll();

			if(Type != MappedDataBlockType.First) {
				lock(ReadStreamLockObject) {
					Remove();
					Dispose();
				}
			}
		}

		/// <summary>
		/// Inserts are tested before forwarding, so an address equal to Length inserts after this
		/// block rather than at the start of Next.
		/// </summary>
		internal MappedDataResult DoOperation(MappedDataOperation Operation, long TargetAddressBlockOffset, long OperationLength, object? OperationData) {
			if(TargetAddressBlockOffset <= Length) {
				if(Operation == MappedDataOperation.InsertData ||
					Operation == MappedDataOperation.InsertFile) {
					if(OperationData == null) {
						throw new ArgumentNullException("OperationData");
					}

					MappedDataBlock NewMappedDataBlock;

					if(Operation == MappedDataOperation.InsertData) {
						NewMappedDataBlock = new MappedDataDataBlock(First, (byte[])OperationData);
					} else {
						NewMappedDataBlock = new MappedDataFileBlock(First, (string)OperationData);
					}

					return Insert(TargetAddressBlockOffset, Operation, NewMappedDataBlock);
				}
			}

			// Forwards with the address made relative to Next; zero-length blocks, such as the
			// first block, always forward. Example: Length 10 and address 13 pass 3 on.
			if(Length == 0 || Length <= TargetAddressBlockOffset) {
				return Next.DoOperation(Operation, TargetAddressBlockOffset - Length, OperationLength, OperationData);
			}

			if(TargetAddressBlockOffset < Length) {
				if(Operation == MappedDataOperation.Update ||
					Operation == MappedDataOperation.Delete) {
					if(Operation == MappedDataOperation.Update) {
						if(OperationData == null) {
							throw new ArgumentNullException("OperationData");
						}

						return Update(TargetAddressBlockOffset, OperationLength, (byte[])OperationData);
					} else if(Operation == MappedDataOperation.Delete) {
						return Delete(TargetAddressBlockOffset, OperationLength);
					}
				}
			}

			return MappedDataResult.GetErrorResult();
		}

		/// <summary>
		/// The recorded Offset is relative to this block, which is what UnDoInsert needs.
		/// </summary>
		private MappedDataResult Insert(long InsertTargetAddressBlockOffset, MappedDataOperation InsertOperation, MappedDataBlock InsertDataBlock) {
			MappedDataResult NewMappedDataResult = new(InsertOperation, ID, InsertTargetAddressBlockOffset, 0);

			// ブロックの途中にデータを挿入する
			if(0 < InsertTargetAddressBlockOffset && InsertTargetAddressBlockOffset < Length) {
				NewMappedDataResult.SubOperation = MappedDataSubOperation.InsertSplit;
				long NewBlockOffset = Offset + InsertTargetAddressBlockOffset;
				long NewBlockLength = Length - InsertTargetAddressBlockOffset;
				// Example: a block at offset 100 with Length 10 and an insert at 4 gives a tail
				// piece (offset 104, Length 6); linking the tail first and the new data second
				// leaves this, new data, tail.
				MappedDataBlock NewMappedDataBlock = CreateMappedDataBlock(BaseData, NewBlockOffset, NewBlockLength);
				AddAfter(NewMappedDataBlock);
				AddAfter(InsertDataBlock);
				DataLength = InsertTargetAddressBlockOffset;
			}
			// ブロックの後ろにデータを挿入する
			else if(InsertTargetAddressBlockOffset == Length) {
				NewMappedDataResult.SubOperation = MappedDataSubOperation.InsertAfter;
				AddAfter(InsertDataBlock);
			}
			// ブロックの最初にデータを挿入する
			else if(InsertTargetAddressBlockOffset == 0) {
				NewMappedDataResult.SubOperation = MappedDataSubOperation.InsertBefore;
				AddBefore(InsertDataBlock);
			}

			NewMappedDataResult.Status = MappedDataResultStatus.Success;
			return NewMappedDataResult;
		}

		/// <summary>
		/// Done as Delete, then Insert at the same offset. After the delete, Length equals the
		/// offset (or the offset is 0), so the new data is linked after or before this block.
		/// </summary>
		private MappedDataResult Update(long UpdateTargetAddressBlockOffset, long UpdateLength, byte[] UpdateData) {
			MappedDataResult NewMappedDataResult = new(MappedDataOperation.Update, ID, UpdateTargetAddressBlockOffset, UpdateLength);

			// 削除処理
			NewMappedDataResult.DeleteForUpdate = Delete(UpdateTargetAddressBlockOffset, UpdateLength);

			if(NewMappedDataResult.DeleteForUpdate.Status == MappedDataResultStatus.Success) {
				// 挿入処理
				MappedDataDataBlock UpdateDataBlock = new(First, UpdateData);
				NewMappedDataResult.InsertForUpdate = Insert(UpdateTargetAddressBlockOffset, MappedDataOperation.InsertData, UpdateDataBlock);
			}

			NewMappedDataResult.Status = MappedDataResultStatus.Success;
			return NewMappedDataResult;
		}

		private MappedDataResult Delete(long DeleteTargetAddressBlockOffset, long DeleteLength) {
			MappedDataResult NewMappedDataResult = new(MappedDataOperation.Delete, ID, DeleteTargetAddressBlockOffset, DeleteLength);

			// 消す長さ(削除対象のブロックから消す長さもしくは0)
			long NextDeleteLength;

			// 削除範囲が現在のブロックを飛び越えて次のブロックまでもの場合
			if(Length == 0 || Length < DeleteTargetAddressBlockOffset + DeleteLength) {
				NextDeleteLength = DeleteTargetAddressBlockOffset + DeleteLength - Length;
				NewMappedDataResult.Next = Next.Delete(0, NextDeleteLength);
				DeleteLength -= NextDeleteLength;    // 削除用の長さを減らす
			}

			// ブロックの先頭からデータを削除する
			if(DeleteTargetAddressBlockOffset == 0 && DeleteLength < Length) {
				// Removing from the front only moves the window start; the source bytes stay in
				// place for undo.
				NewMappedDataResult.SubOperation = MappedDataSubOperation.DeleteOffsetMinus;
				DataOffset += DeleteLength;
				DataLength -= DeleteLength;
			}
			// ブロックの途中からデータを削除する
			else if(DeleteTargetAddressBlockOffset + DeleteLength < Length) {
				// Example: a block at offset 100 with Length 10, delete at 3 for 4 bytes: the tail
				// piece is at offset 107 with Length 3, and this block keeps Length 3.
				NewMappedDataResult.SubOperation = MappedDataSubOperation.DeleteSplit;
				long NewBlockOffset = Offset + DeleteTargetAddressBlockOffset + DeleteLength;
				long NewBlockLength = Length - DeleteTargetAddressBlockOffset - DeleteLength;
				MappedDataBlock NewMappedDataBlock = CreateMappedDataBlock(BaseData, NewBlockOffset, NewBlockLength);
				AddAfter(NewMappedDataBlock);
				DataLength = DeleteTargetAddressBlockOffset;
			}
			// ブロック途中での削除範囲が飛び越え終わった場合
			else if(DeleteTargetAddressBlockOffset + DeleteLength == Length) {
				NewMappedDataResult.SubOperation = MappedDataSubOperation.DeleteLengthMinus;
				DataLength -= DeleteLength;
			}

			NewMappedDataResult.Status = MappedDataResultStatus.Success;
			return NewMappedDataResult;
		}

		/// <summary>
		/// Walks Next until it reaches the block whose ID the result names.
		/// </summary>
		internal MappedDataResult UnDoOperation(MappedDataResult LastResult) {
			MappedDataOperation Operation = LastResult.Operation;

			if(ID != LastResult.DataBlockID) {
				return Next.UnDoOperation(LastResult);
			}

			switch(Operation) {
				case MappedDataOperation.InsertData:
				case MappedDataOperation.InsertFile:
					return UnDoInsert(LastResult);

				case MappedDataOperation.Update:
					return UnDoUpdate(LastResult);

				case MappedDataOperation.Delete:
					return UnDoDelete(LastResult);

				default:
					break;
			}

			return MappedDataResult.GetErrorResult();
		}
		private MappedDataResult UnDoInsert(MappedDataResult LastResult) {
			MappedDataResult NewMappedDataResult = new(MappedDataOperation.UnDoInsert, ID, LastResult.Offset, LastResult.Length);

			// ↓スプリットに挿入したものを元に戻す
			// Split(元のブロック)→InsertData(挿入したデータブロック)→このブロック→この次のブロック
			if(LastResult.SubOperation == MappedDataSubOperation.InsertSplit) {
				// Next.Next, the tail piece, is taken out first because removing Next first would
				// change what Next.Next refers to.
				DataLength += Next.Next.Length;
				Next.Next.Dispose();
				Next.Next.Remove();
				Next.Dispose();
				Next.Remove();
			} else if(LastResult.SubOperation == MappedDataSubOperation.InsertAfter) {
				Next.Dispose();
				Next.Remove();
			} else if(LastResult.SubOperation == MappedDataSubOperation.InsertBefore) {
				Prev.Dispose();
				Prev.Remove();
			}

			NewMappedDataResult.Status = MappedDataResultStatus.Success;
			return NewMappedDataResult;
		}

		/// <summary>
		/// Reverses the update in the opposite order from Update: the inserted block is removed
		/// first, then the deleted range is restored.
		/// </summary>
		private MappedDataResult UnDoUpdate(MappedDataResult LastResult) {
			MappedDataResult NewMappedDataResult = new(MappedDataOperation.UnDoUpdate, ID, LastResult.Offset, LastResult.Length);
			MappedDataResult UnDoUpdateResult;

			// 挿入を先に戻す
			UnDoUpdateResult = UnDoInsert(LastResult.InsertForUpdate);

			if(UnDoUpdateResult.Status == MappedDataResultStatus.Success) {
				// その後削除を戻す
				UnDoDelete(LastResult.DeleteForUpdate);
			}

			NewMappedDataResult.Status = MappedDataResultStatus.Success;
			return NewMappedDataResult;
		}

		private MappedDataResult UnDoDelete(MappedDataResult LastResult) {
			long DeleteLength = LastResult.Length;
			MappedDataResult NewMappedDataResult = new(MappedDataOperation.UnDoDelete, ID, LastResult.Offset, DeleteLength);

			// 現在のブロックから飛び越えた(次のブロックからも消した)場合
			if(LastResult.Next != null) {
				// The part spilled into Next is restored there first, and only the remaining
				// length is given back to this block.
				Next.UnDoDelete(LastResult.Next);
				DeleteLength -= LastResult.Next.Length;
			}

			// ↓ブロックの先頭から削除した内容を戻す
			if(LastResult.SubOperation == MappedDataSubOperation.DeleteOffsetMinus) {
				DataOffset -= DeleteLength;
				DataLength += DeleteLength;
			}
			// ↓ブロックの途中から削除した内容を戻す
			// Split(削除後の先頭に行くブロック)→Delete(削除用ブロック)→また元に戻した場合はSplitから2つ目が削除用ブロック
			else if(LastResult.SubOperation == MappedDataSubOperation.DeleteSplit) {
				// Joins the tail back: using the earlier split example, 3 + 4 + 3 gives Length 10
				// again.
				DataLength += DeleteLength + Next.Length;
				Next.Dispose();
				Next.Remove();
			}
			// ↓ブロックの最後から削除した内容を戻す
			else if(LastResult.SubOperation == MappedDataSubOperation.DeleteLengthMinus) {
				DataLength += DeleteLength;
			}

			NewMappedDataResult.Status = MappedDataResultStatus.Success;
			return NewMappedDataResult;
		}

		/// <summary>
		/// Copies BlockWriteLength bytes, starting BlockAddressOffset bytes into this block, then
		/// continues through Next with both values reduced by what this block covered.
		/// </summary>
		internal void Write(FileStream WriteFileStream, long StartAddress, long WriteLength, long BlockAddressOffset, long BlockWriteLength) {

			byte[] buf = new byte[0x10000];
			int i = 0;
			long count = 0;

			// 有効なブロック(0 < BlockLength)で書き込みブロックがブロック内(BlockAddressOffsetがLengthより小さい)の場合
			if(0 < Length && BlockAddressOffset < Length && 0 < BlockWriteLength) {
				// Opens a separate stream instead of the shared ReadStream, so the save does not
				// need ReadStreamLockObject.
				using(Stream ReadStreamForWrite = GetReadStreamForWriting()) {
					ReadStreamForWrite.Seek(Offset + BlockAddressOffset, SeekOrigin.Begin);

					// Writeするストリームのバイト数のうちEOFまでに到達するバイト数
					long BlockByteCount = Length - BlockAddressOffset;

					// 読み込める数だけ読み込む
					while((i = ReadStreamForWrite.Read(buf, 0, buf.Length)) > 0 && count < BlockByteCount && count < BlockWriteLength) {
						if(IsAbortSaving) {
							throw new MappedDataAbortSavingException();
						}

						// 結果、もしくは書き込む予定の長さのNullなバイトを含んで書き込まないように
						if(BlockByteCount < count + i) {
							i = (int)(BlockByteCount - count);
						}

						if(BlockWriteLength < count + i) {
							i = (int)(BlockWriteLength - count);
						}

						// 書き込み
						WriteFileStream.Write(buf, 0, i);
						count += i;
					}

					// Writeするバイト数を減らす
					BlockWriteLength -= count;
				}
			}

			if(Next != null) {
				// ブロックアドレスのオフセットをブロックの長さを減らす
				BlockAddressOffset -= Length;

				// オフセットがマイナスになったら修正する
				if(BlockAddressOffset < 0) {
					BlockAddressOffset = 0;
				}

				Next.Write(WriteFileStream, StartAddress, WriteLength, BlockAddressOffset, BlockWriteLength);
			}
		}

		/// <summary>
		/// Picks the file buffer by window size: under 1 MiB gives 64 KiB, under 1 GiB gives 256
		/// KiB, anything larger gives 512 KiB.
		/// </summary>
		private protected int GetFileStreamBufferSize() {
			long Size = Length;

			if(Size < 1048576) {
				return 65536;
			}

			if(Size < 1073741824) {
				return 262144;
			}

			return 524288;
		}
	}

	internal class MappedDataDataBlock: MappedDataBlock {
		private protected override Stream ReadStream { get; }
		internal override MappedDataBlockType Type { get; } = MappedDataBlockType.Memory;

		/// <summary>
		/// ReadStream spans the whole array; a null array gives an empty block of Length 0.
		/// </summary>
		internal MappedDataDataBlock(MappedDataBlock First, byte[]? DataArray): base(First, DataArray) {
			try {
				if(DataArray == null) {
					ReadStream = new MemoryStream();
					DataOffset = 0;
					DataLength = 0;
				} else {
					ReadStream = new MemoryStream(DataArray);
					DataOffset = 0;
					DataLength = DataArray.Length;
				}
			} catch {
				throw;
			}
		}

		/// <summary>
		/// Used for split pieces, which share the same array but narrow the window.
		/// </summary>
		internal MappedDataDataBlock(MappedDataBlock First, byte[]? DataArray, long DataOffset, long DataLength): this(First, DataArray) {
			this.DataOffset = DataOffset;
			this.DataLength = DataLength;
		}

		private protected override MappedDataBlock CreateMappedDataBlock(object BaseData, long DataOffset, long DataLength) {
			return new MappedDataDataBlock(First, (byte[])BaseData, DataOffset, DataLength);
		}

		private protected override Stream GetReadStreamForWriting() {
			if(BaseData == null) {
				return new MemoryStream();
			}
			return new MemoryStream((byte[])BaseData);
		}
	}

	internal class MappedDataFileBlock: MappedDataBlock {
		private protected override Stream ReadStream { get; }
		internal override MappedDataBlockType Type { get; } = MappedDataBlockType.File;

		/// <summary>
		/// Opens the file read-only and allows other readers; the window starts as the whole file.
		/// </summary>
		internal MappedDataFileBlock(MappedDataBlock First, string FilePathName): base(First, FilePathName) {
			if(string.IsNullOrEmpty(FilePathName)) {
				throw new ArgumentNullException("FilePathName");
			}
			if(!File.Exists(FilePathName)) {
				throw new FileNotFoundException(FilePathName);
			}

			try {
				FileInfo fi = new(FilePathName);
				ReadStream = new FileStream(FilePathName, FileMode.Open, FileAccess.Read, FileShare.Read);
				DataOffset = 0;
				DataLength = fi.Length;
			} catch {
				throw;
			}
		}

		/// <summary>
		/// Each split piece opens its own read stream on the same path through the constructor
		/// above.
		/// </summary>
		internal MappedDataFileBlock(MappedDataBlock First, string FilePathName, long DataOffset, long DataLength): this(First, FilePathName) {
			this.DataOffset = DataOffset;
			this.DataLength = DataLength;
		}

		private protected override MappedDataBlock CreateMappedDataBlock(object BaseData, long DataOffset, long DataLength) {
			return new MappedDataFileBlock(First, (string)BaseData, DataOffset, DataLength);
		}

		private protected override Stream GetReadStreamForWriting() {
			return new FileStream((string)BaseData, FileMode.Open, FileAccess.Read, FileShare.Read, GetFileStreamBufferSize());
		}
	}

	// 最初の先頭ブロック(空のブロック)
	internal class MappedDataFirstBlock: MappedDataBlock {
		private protected override Stream ReadStream { get; }
		internal override MappedDataBlockType Type { get; }

		/// <summary>
		/// Length stays 0, so reads and edits pass on to Next; only an insert at address 0 is
		/// handled here, as InsertAfter.
		/// </summary>
		internal MappedDataFirstBlock() {
			ReadStream = new MemoryStream();
		}

		/// <summary>
		/// A block of Length 0 can never meet the 0 &lt; offset &lt; Length split conditions, so
		/// this is not reached from Insert or Delete.
		/// </summary>
		private protected override MappedDataBlock CreateMappedDataBlock(object BaseData, long DataOffset, long DataLength) {
			throw new Exception();
		}

		private protected override Stream GetReadStreamForWriting() {
			throw new Exception();
		}
	}
}
