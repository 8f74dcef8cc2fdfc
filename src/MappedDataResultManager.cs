/*
 * A last-in, first-out stack, so Pop returns the newest result, which is the order that undo
 * relies on.
 */
namespace Miyabi {
	internal class MappedDataResultManager: Stack<MappedDataResult> {
		public MappedDataResultManager() {
		}
	}
}
