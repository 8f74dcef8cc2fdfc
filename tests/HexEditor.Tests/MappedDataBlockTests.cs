/*
 * Checks a chained byte buffer. The test loads ten bytes, then applies inserts, updates and
 * deletes, and compares the flattened chain with the expected bytes after each edit. It then
 * writes the final state to a temporary file. Last, it undoes every result newest-first and checks
 * that each undo restores the snapshot taken just before that edit.
 */
namespace Miyabi.Tests;

public class MappedDataBlockTests {
	internal static byte[] Bytes(MappedDataBlock First) {
		var Length = 0L;
		// Sums lengths along the Next links to get the total size, then reads every address
		// through the first block's indexer.
		for(var Block = First; Block != null; Block = Block.Next) {
			Length += Block.Length;
		}
		return Enumerable.Range(0, (int)Length).Select(i => (byte)First[i]).ToArray();
	}

	[Fact]
	public void EditsChangeTheChainAndUndoNewestFirstRestoresEachState() {
		var First = new MappedDataFirstBlock();
		First.DoOperation(MappedDataOperation.InsertData, 0, 0, new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 });
		// Each address counts against the state left by the previous step, e.g. Delete at 9 with
		// length 2 removes 6 and 7.
		var Steps = new (MappedDataOperation Operation, long Address, long Length, byte[] Data, byte[] Expected)[] {
			(MappedDataOperation.InsertData, 4, 0, new byte[] { 0xA, 0xB }, new byte[] { 0, 1, 2, 3, 0xA, 0xB, 4, 5, 6, 7, 8, 9 }),
			(MappedDataOperation.InsertData, 12, 0, new byte[] { 0xE }, new byte[] { 0, 1, 2, 3, 0xA, 0xB, 4, 5, 6, 7, 8, 9, 0xE }),
			(MappedDataOperation.InsertData, 0, 0, new byte[] { 0xF }, new byte[] { 0xF, 0, 1, 2, 3, 0xA, 0xB, 4, 5, 6, 7, 8, 9, 0xE }),
			(MappedDataOperation.Update, 1, 2, new byte[] { 0xC, 0xD }, new byte[] { 0xF, 0xC, 0xD, 2, 3, 0xA, 0xB, 4, 5, 6, 7, 8, 9, 0xE }),
			(MappedDataOperation.Update, 4, 1, new byte[] { 0x30 }, new byte[] { 0xF, 0xC, 0xD, 2, 0x30, 0xA, 0xB, 4, 5, 6, 7, 8, 9, 0xE }),
			(MappedDataOperation.Delete, 9, 2, null, new byte[] { 0xF, 0xC, 0xD, 2, 0x30, 0xA, 0xB, 4, 5, 8, 9, 0xE }),
			(MappedDataOperation.Delete, 5, 4, null, new byte[] { 0xF, 0xC, 0xD, 2, 0x30, 8, 9, 0xE }),
		};
		var Results = new MappedDataResultManager();
		var States = new Stack<byte[]>();

		foreach(var Step in Steps) {
			// Snapshots are pushed in the same order as results, so each pop pairs an undo with
			// its pre-edit state.
			States.Push(Bytes(First));
			var Result = First.DoOperation(Step.Operation, Step.Address, Step.Length, Step.Data);
			Assert.Equal(MappedDataResultStatus.Success, Result.Status);
			Results.Push(Result);
			Assert.Equal(Step.Expected, Bytes(First));
		}

		var Path = System.IO.Path.GetTempFileName();
		using(var Stream = new FileStream(Path, FileMode.Create)) {
			First.Write(Stream, 0, 8, 0, 8);
		}
		// The file must hold exactly the final eight bytes.
		Assert.Equal(Steps.Last().Expected, File.ReadAllBytes(Path));
		File.Delete(Path);

		while(Results.Count > 0) {
			Assert.Equal(MappedDataResultStatus.Success, First.UnDoOperation(Results.Pop()).Status);
			Assert.Equal(States.Pop(), Bytes(First));
		}
	}
}
