/*
 * Defines the record that each edit returns, which holds enough for UnDoOperation to reverse that
 * edit.
 */
namespace Miyabi {
	public enum MappedDataOperation {
		None,
		InsertData,
		InsertFile,
		Update,
		Delete,
		UnDoInsert,
		UnDoUpdate,
		UnDoDelete
	}

	public enum MappedDataSubOperation {
		InsertSplit,
		InsertAfter,
		InsertBefore,
		DeleteOffsetMinus,
		DeleteSplit,
		DeleteLengthMinus
	}

	public enum MappedDataResultStatus {
		Success,
		Error
	}

	public class MappedDataResult {
		public readonly long DataBlockID = -1;
		public readonly MappedDataOperation Operation;
		/// <summary>
		/// Offset is relative to the block named by DataBlockID, not to the whole chain.
		/// </summary>
		public readonly long Offset = -1;
		public MappedDataSubOperation SubOperation;
		public readonly long Length;
		/// <summary>
		/// Next holds the part of a delete that spilled into the following block; the two ForUpdate
		/// fields hold the two halves of an update.
		/// </summary>
		public MappedDataResult Next;
		public MappedDataResult DeleteForUpdate;
		public MappedDataResult InsertForUpdate;
		/// <summary>
		/// Starts as Error; each operation sets Success once its linking is done.
		/// </summary>
		public MappedDataResultStatus Status = MappedDataResultStatus.Error;

		public MappedDataResult(MappedDataOperation Operation, long DataBlockID, long TargetAddressBlockOffset, long Length) {
			this.Operation = Operation;
			this.DataBlockID = DataBlockID;
			Offset = TargetAddressBlockOffset;
			this.Length = Length;
		}

		public static MappedDataResult GetErrorResult() {
			return new(MappedDataOperation.None, -1, -1, 0) { Status = MappedDataResultStatus.Error, Next = null };
		}
	}
}
