/*
 * Serves text stored as XOR-masked UTF-8 bytes, handing out each string by a fixed slot number.
 * The static constructor unmasks the whole byte array in place before any member runs. Decode then
 * cuts a byte range from it, converts that range to a string and stores it in cache. Each public
 * accessor is the same one-liner over a hard-wired slot, offset and length, returning the cached
 * value when present. Slots 0 to 164 each have one accessor, and their ranges lie back to back in
 * slot order over bytes 0 to 2112, though the accessors appear out of order.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace EasyScreenRecorder
{
	/// <summary>
	/// Every member is static, so the whole process shares one unmasked data array and one cache,
	/// and no instance is ever needed.
	/// </summary>
	[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
	internal class ProtectedStrings
	{
		/// <summary>
		/// Holds the masked bytes as written in the initializer until the static constructor
		/// finishes. After that it holds the unmasked UTF-8 bytes for all slots, concatenated in
		/// slot order. Decode only reads it, so repeated decodes of a slot give equal text.
		/// </summary>
		internal static byte[] data;

		/// <summary>
		/// One entry per slot, 165 in all for indexes 0 to 164. An entry stays null until its
		/// accessor first runs, and the null check in each accessor is what makes the cache take
		/// effect.
		/// </summary>
		internal static string[] cache;

		/// <summary>
		/// The runtime runs this exactly once, before the first access to any static member, so no
		/// accessor or Decode call can see the masked bytes.
		/// </summary>
		static ProtectedStrings()
		{
			// Sized to the highest slot number plus one; a slot 165 would need this size raised,
			// or its cache write throws IndexOutOfRangeException.
			ProtectedStrings.cache = new string[165];
			// Each slot's bytes sit at the offset its accessor passes. Inserting or removing bytes
			// here shifts every later offset, and every affected accessor then needs its offset
			// changed.
			ProtectedStrings.data = new byte[] { 209, 208, 136, 239, 199, 195, 201, 222, 130, 158, 128, 218, 150, 218, 136, 133, 238, 210, 213, 220, 158, 130, 156, 198, 131, 206, 156, 145, 229, 222, 206, 208, 170, 182, 168, 242, 188, 242, 172, 240, 255, 220, 195, 243, 227, 230, 240, 224, 222, 254, 244, 252, 249, 254, 232, 248, 228, 192, 229, 252, 251, 246, 230, 236, 188, 130, 140, 140, 129, 188, 153, 128, 143, 130, 146, 152, 167, 146, 128, 140, 149, 168, 141, 148, 147, 158, 142, 132, 182, 154, 131, 154, 165, 130, 153, 152, 171, 185, 177, 157, 161, 160, 160, 153, 171, 179, 137, 178, 139, 178, 176, 160, 190, 146, 171, 151, 177, 171, 180, 180, 188, 180, 132, 190, 132, 178, 183, 186, 88, 79, 101, 64, 93, 92, 69, 67, 69, 110, 73, 66, 84, 72, 84, 77, 85, 85, 93, 109, 91, 71, 72, 112, 91, 64, 67, 88, 88, 80, 103, 69, 111, 106, 99, 108, 124, 91, 105, 117, 118, 71, 101, 119, 111, 100, 97, 72, 115, 104, 107, 112, 112, 120, 79, 104, 127, 126, 113, 99, 111, 55, 114, 116, 3, 7, 13, 13, 84, 79, 23, 93, 31, 24, 80, 28, 165, 240, 31, 84, 7, 0, 72, 4, 94, 57, 44, 46, 33, 28, 5, 3, 21, 18, 36, 26, 35, 37, 60, 44, 60, 7, 37, 35, 54, 99, 130, 246, 102, 10, 45, 38, 40, 52, 40, 49, 49, 49, 57, 14, 43, 32, 36, 52, 59, 4, 59, 32, 196, 207, 136, 130, 142, 252, 217, 192, 207, 194, 210, 216, 232, 200, 229, 208, 222, 210, 215, 234, 203, 210, 209, 220, 192, 202, 244, 216, 197, 220, 241, 198, 254, 226, 229, 232, 250, 234, 247, 189, 255, 108, 60, 9, 253, 182, 249, 165, 89, 12, 184, 226, 172, 226, 115, 33, 27, 192, 229, 252, 251, 246, 230, 236, 190, 130, 152, 186, 129, 154, 158, 142, 135, 176, 149, 140, 139, 134, 150, 156, 174, 146, 136, 175, 151, 155, 153, 146, 161, 134, 157, 156, 151, 133, 141, 161, 163, 187, 159, 187, 167, 187, 169, 191, 45, 127, 72, 236, 41, 123, 77, 150, 175, 182, 181, 184, 172, 166, 136, 180, 162, 146, 165, 181, 191, 184, 135, 160, 71, 70, 73, 91, 87, 123, 69, 93, 102, 74, 83, 74, 117, 82, 73, 72, 91, 73, 65, 109, 87, 79, 120, 84, 65, 88, 117, 66, 66, 94, 89, 84, 126, 110, 56, 39, 45, 5, 123, 108, 116, 100, 105, 103, 85, 111, 101, 119, 106, 90, 110, 112, 73, 109, 117, 105, 119, 97, 64, 99, 121, 97, 125, 113, 15, 25, 61, 7, 13, 0, 1, 29, 16, 6, 19, 18, 3, 3, 40, 4, 29, 26, 10, 16, 10, 23, 7, 77, 72, 67, 13, 81, 49, 53, 15, 69, 112, 123, 102, 106, 51, 111, 11, 15, 57, 115, 122, 113, 59, 103, 9, 7, 30, 46, 42, 56, 42, 54, 51, 51, 26, 60, 37, 35, 37, 110, 109, 108, 129, 155, 236, 220, 220, 206, 216, 196, 205, 205, 237, 200, 200, 210, 208, 192, 201, 232, 204, 216, 204, 203, 232, 210, 221, 223, 228, 216, 198, 228, 192, 218, 250, 223, 231, 230, 226, 219, 229, 253, 210, 226, 245, 242, 227, 211, 235, 234, 246, 207, 241, 233, 205, 252, 238, 248, 247, 253, 195, 249, 249, 227, 192, 250, 133, 135, 188, 128, 158, 186, 130, 159, 135, 132, 137, 146, 146, 130, 150, 128, 158, 179, 151, 141, 149, 154, 133, 142, 186, 146, 131, 164, 152, 133, 145, 146, 163, 184, 188, 172, 188, 170, 168, 133, 173, 183, 171, 164, 191, 180, 140, 170, 174, 176, 189, 160, 157, 176, 178, 187, 190, 186, 179, 165, 130, 178, 172, 161, 98, 68, 92, 66, 75, 86, 111, 66, 76, 69, 76, 72, 69, 83, 102, 68, 84, 85, 93, 75, 105, 86, 72, 85, 122, 92, 68, 90, 83, 78, 103, 65, 107, 121, 124, 91, 107, 108, 99, 127, 102, 106, 110, 102, 85, 115, 107, 117, 72, 126, 123, 118, 108, 123, 117, 115, 117, 67, 113, 100, 101, 114, 70, 112, 25, 30, 5, 12, 60, 10, 15, 2, 16, 7, 9, 15, 1, 51, 5, 14, 31, 40, 27, 11, 27, 26, 18, 46, 26, 28, 4, 61, 31, 4, 0, 38, 47, 59, 41, 59, 47, 59, 35, 63, 21, 42, 36, 53, 46, 15, 33, 44, 61, 51, 44, 29, 55, 44, 55, 27, 32, 54, 53, 19, 47, 35, 49, 38, 248, 206, 203, 198, 220, 203, 228, 194, 214, 200, 197, 216, 245, 196, 214, 192, 223, 213, 235, 209, 209, 203, 244, 210, 198, 216, 213, 200, 230, 197, 209, 198, 239, 255, 185, 185, 182, 191, 252, 221, 240, 230, 243, 228, 242, 176, 182, 181, 234, 203, 234, 252, 237, 250, 232, 169, 170, 163, 224, 193, 228, 242, 231, 240, 158, 189, 141, 155, 154, 134, 143, 140, 142, 179, 146, 132, 149, 130, 144, 182, 139, 142, 153, 139, 155, 188, 137, 142, 134, 156, 157, 160, 131, 150, 152, 156, 190, 178, 152, 187, 171, 188, 169, 185, 144, 166, 167, 144, 179, 166, 168, 172, 174, 162, 148, 176, 179, 182, 168, 184, 182, 129, 181, 182, 130, 190, 160, 185, 79, 80, 24, 84, 14, 236, 187, 13, 89, 18, 93, 115, 67, 64, 77, 74, 84, 104, 81, 67, 91, 107, 89, 69, 70, 119, 89, 66, 93, 113, 70, 80, 111, 95, 109, 113, 122, 70, 127, 73, 107, 112, 107, 77, 105, 112, 69, 112, 110, 116, 75, 109, 127, 109, 104, 88, 124, 114, 114, 125, 115, 115, 91, 101, 15, 5, 46, 6, 2, 11, 9, 31, 50, 15, 1, 24, 3, 31, 20, 9, 21, 9, 29, 11, 80, 26, 4, 24, 93, 0, 21, 29, 19, 20, 0, 89, 104, 105, 1, 36, 47, 40, 41, 11, 43, 47, 37, 7, 47, 43, 48, 32, 40, 39, 114, 119, 46, 49, 59, 102, 120, 125, 58, 33, 49, 108, 126, 123, 192, 219, 205, 206, 149, 133, 130, 207, 207, 211, 155, 139, 136, 192, 205, 195, 249, 211, 215, 214, 205, 218, 235, 220, 198, 214, 194, 220, 215, 197, 223, 252, 231, 234, 239, 236, 198, 230, 235, 229, 209, 247, 225, 239, 226, 230, 246, 225, 201, 246, 247, 246, 234, 247, 208, 248, 244, 231, 196, 254, 230, 214, 248, 249, 171, 135, 132, 186, 141, 157, 137, 136, 140, 144, 179, 142, 147, 149, 135, 128, 187, 142, 156, 144, 145, 176, 146, 145, 139, 187, 153, 159, 130, 164, 155, 128, 184, 168, 173, 155, 171, 168, 165, 162, 172, 139, 169, 175, 178, 137, 171, 177, 137, 190, 180, 188, 189, 171, 185, 185, 129, 182, 188, 180, 181, 163, 177, 177, 121, 68, 93, 91, 77, 74, 120, 68, 86, 79, 69, 114, 67, 75, 65, 70, 78, 94, 92, 109, 95, 77, 91, 88, 70, 125, 81, 92, 83, 116, 85, 91, 88, 110, 123, 108, 98, 106, 111, 121, 80, 102, 99, 100, 104, 115, 66, 108, 118, 111, 125, 107, 91, 114, 108, 105, 107, 65, 117, 114, 115, 121, 96, 70, 15, 10, 26, 10, 6, 33, 3, 63, 7, 16, 21, 13, 18, 20, 54, 0, 25, 30, 22, 13, 56, 22, 16, 9, 23, 1, 34, 20, 21, 18, 26, 1, 25, 46, 41, 59, 45, 39, 5, 62, 16, 38, 35, 36, 40, 51, 23, 32, 59, 41, 59, 49, 55, 49, 59, 11, 59, 55, 53, 62, 31, 58, 53, 50, 207, 234, 221, 205, 199, 192, 252, 204, 197, 198, 239, 199, 244, 194, 199, 192, 212, 207, 251, 214, 203, 209, 200, 245, 211, 192, 226, 212, 213, 210, 218, 193, 194, 234, 251, 219, 235, 236, 233, 227, 246, 209, 229, 242, 243, 235, 240, 246, 201, 243, 247, 238, 204, 250, 255, 248, 252, 231, 222, 254, 196, 242, 231, 224, 134, 159, 155, 187, 139, 140, 137, 131, 150, 173, 143, 179, 131, 148, 145, 137, 142, 136, 172, 156, 134, 139, 175, 149, 157, 132, 162, 148, 149, 146, 154, 129, 140, 162, 164, 189, 171, 189, 191, 159, 167, 160, 165, 175, 178, 151, 165, 162, 191, 137, 189, 186, 187, 177, 168, 141, 179, 180, 181, 146, 185, 162, 186, 161, 98, 74, 91, 123, 75, 76, 73, 67, 86, 115, 65, 70, 67, 84, 118, 64, 89, 94, 86, 77, 110, 94, 91, 88, 102, 86, 72, 69, 101, 95, 91, 66, 67, 101, 78, 102, 98, 107, 105, 127, 34, 101, 97, 104, 106, 98, 96, 63, 58, 96, 40, 100, 88, 118, 112, 120, 95, 122, 99, 98, 127, 121, 115, 86, 5, 27, 17, 47, 15, 6, 0, 8, 6, 32, 15, 15, 0, 14, 22, 8, 62, 30, 20, 28, 10, 26, 58, 20, 30, 22, 52, 20, 26, 18, 0, 16, 14, 46, 36, 44, 58, 42, 10, 44, 43, 47, 37, 37, 5, 40, 42, 35, 51, 41, 53, 26, 50, 58, 61, 47, 19, 63, 60, 3, 51, 52, 49, 59, 222, 232, 196, 204, 207, 221, 254, 200, 193, 198, 206, 213, 234, 206, 215, 209, 233, 222, 212, 220, 221, 203, 217, 217, 241, 220, 197, 223, 194, 243, 221, 198, 250, 231, 233, 240, 199, 252, 223, 232, 238, 230, 227, 245, 227, 227, 215, 224, 246, 254, 251, 237, 251, 251, 206, 248, 241, 246, 254, 229, 213, 248, 225, 251, 158, 163, 137, 154, 188, 138, 143, 136, 140, 151, 179, 132, 138, 130, 135, 145, 147, 148, 150, 171, 155, 156, 153, 147, 134, 160, 149, 157, 147, 148, 128, 156, 165, 165, 156, 172, 182, 187, 143, 162, 172, 165, 169, 179, 171, 131, 161, 169, 191, 175, 189, 159, 183, 179, 185, 174, 150, 182, 188, 180, 162, 178, 146, 188, 70, 78, 120, 91, 90, 124, 79, 13, 13, 3, 112, 83, 82, 116, 71, 102, 91, 75, 76, 76, 76, 90, 104, 82, 93, 95, 82, 80, 68, 103, 85, 64, 121, 110, 64, 102, 122, 100, 105, 116, 70, 102, 115, 106, 114, 104, 116, 86, 121, 105, 125, 124, 112, 76, 116, 114, 102, 91, 127, 101, 125, 114, 109, 86, 11, 27, 28, 28, 28, 10, 56, 2, 13, 15, 2, 0, 20, 47, 11, 17, 17, 30, 1, 58, 31, 15, 8, 8, 0, 22, 36, 30, 25, 27, 22, 20, 56, 31, 39, 38, 34, 27, 37, 61, 18, 44, 41, 47, 50, 34, 54, 22, 53, 46, 42, 58, 59, 15, 46, 50, 36, 58, 52, 52, 36, 17, 33, 57, 198, 248, 203, 219, 203, 202, 194, 254, 205, 214, 210, 194, 195, 247, 214, 202, 204, 210, 220, 220, 204, 237, 217, 218, 219, 220, 222, 226, 217, 194, 198, 214, 239, 219, 250, 230, 248, 230, 232, 232, 240, 212, 233, 239, 226, 232, 243, 214, 245, 238, 234, 250, 251, 207, 238, 242, 228, 250, 244, 244, 228, 196, 247, 231, 143, 142, 134, 186, 129, 154, 158, 142, 135, 179, 146, 142, 144, 142, 128, 128, 136, 172, 157, 155, 157, 158, 145, 174, 157, 134, 130, 146, 147, 167, 134, 154, 188, 162, 172, 172, 188, 142, 190, 162, 183, 173, 164, 140, 169, 178, 183, 160, 137, 180, 173, 171, 189, 186, 140, 175, 189, 165, 185, 181, 179, 165, 154, 186, 124, 66, 76, 76, 65, 124, 67, 88, 80, 64, 69, 113, 84, 72, 82, 76, 94, 94, 74, 106, 91, 83, 89, 94, 70, 86, 84, 103, 95, 83, 81, 90, 89, 100, 125, 123, 109, 106, 71, 100, 108, 103, 83, 100, 106, 98, 103, 113, 127, 127, 75, 118, 107, 109, 127, 120, 119, 107, 117, 114, 99, 99, 113, 110, 90, 22, 72, 170, 249, 79, 23, 92, 31, 67, 64, 26, 84, 26, 45, 22, 41, 26, 14, 16, 16, 24, 58, 15, 19, 30, 21, 35, 23, 3, 17, 36, 63, 42, 36, 32, 58, 54, 3, 56, 54, 19, 33, 53, 46, 3, 45, 54, 49, 29, 42, 60, 59, 12, 40, 47, 55, 50, 61, 56, 56, 48, 3, 39, 195, 223, 205, 219, 254, 221, 195, 219, 203, 199, 197, 211, 226, 206, 215, 198, 219, 201, 220, 238, 204, 214, 200, 216, 192, 227, 194, 222, 192, 222, 208, 208, 248, 204, 225, 239, 205, 224, 225, 253, 240, 230, 243, 242, 192, 193, 233, 245, 255, 252, 205, 247, 255, 233, 253, 244, 254, 242, 242, 253, 243, 211, 241, 230, 137 };
			// Walks every byte once; the mask depends only on position, so the loop needs no
			// knowledge of slot boundaries.
			for (int i = 0; i < ProtectedStrings.data.Length; i++)
			{
				// The key for position i is i XOR 170, truncated to a byte. At i = 3 it is 169; at
				// i = 256 the int result 426 loses its high bits and leaves 170 again, so the key
				// pattern repeats every 256 bytes. XOR undoes itself, so a second pass would
				// re-mask the data; this works only because the static constructor runs once.
				ProtectedStrings.data[i] = (byte)(ProtectedStrings.data[i] ^ i ^ 170);
			}
		}

		/// <summary>
		/// Shared by all accessors: converts bytes offset through offset + length - 1 into a string
		/// and records it under index. Nothing checks that index belongs to the range, so each
		/// accessor must pass its own slot's offset and length.
		/// </summary>
		private static string Decode(int index, int offset, int length)
		{
			// length counts bytes, not characters, so a slot holding multi-byte UTF-8 yields fewer
			// chars than its length. A range running past the array end throws
			// ArgumentOutOfRangeException, and malformed bytes become U+FFFD rather than throwing.
			string value = Encoding.UTF8.GetString(ProtectedStrings.data, offset, length);
			// Writes without locking. Two threads reaching an empty slot together each decode and
			// store equal text, and the later write simply replaces the earlier one.
			ProtectedStrings.cache[index] = value;
			// The first caller gets the very object placed in cache, the one later calls return.
			return value;
		}

		/// <summary>
		/// Slot 0 reads bytes 0 to 40, 41 bytes. Because of the ??, Decode runs only while cache[0]
		/// is null, so any later call is just an array read.
		/// </summary>
		public static string String0()
		{
			return ProtectedStrings.cache[0] ?? ProtectedStrings.Decode(0, 0, 41);
		}

		/// <summary>
		/// Bytes 41 to 55 (15), starting exactly where slot 0 ends at 0 + 41.
		/// </summary>
		public static string String1()
		{
			return ProtectedStrings.cache[1] ?? ProtectedStrings.Decode(1, 41, 15);
		}

		/// <summary>
		/// File order jumps from slot 1 to slot 52, but offsets follow the slot number: 52 starts
		/// at byte 600, where slot 51 ends (581 + 19).
		/// </summary>
		public static string String52()
		{
			return ProtectedStrings.cache[52] ?? ProtectedStrings.Decode(52, 600, 22);
		}

		/// <summary>
		/// Even slots 52 to 102 come first in the file, with gaps between them that the odd slots
		/// fill. Slot 54 covers 640 to 659, and slot 53 sits between 52 and 54 at 622 to 639.
		/// </summary>
		public static string String54()
		{
			return ProtectedStrings.cache[54] ?? ProtectedStrings.Decode(54, 640, 20);
		}

		/// <summary>
		/// Bytes 670 to 683 (14), right after slot 55's 660 to 669.
		/// </summary>
		public static string String56()
		{
			return ProtectedStrings.cache[56] ?? ProtectedStrings.Decode(56, 670, 14);
		}

		/// <summary>
		/// Bytes 697 to 716 (20), starting at slot 57's end, 684 + 13.
		/// </summary>
		public static string String58()
		{
			return ProtectedStrings.cache[58] ?? ProtectedStrings.Decode(58, 697, 20);
		}

		public static string String60()
		{
			return ProtectedStrings.cache[60] ?? ProtectedStrings.Decode(60, 731, 13);
		}

		/// <summary>
		/// Bytes 749 to 754 (6), following slot 61's five bytes at 744 to 748.
		/// </summary>
		public static string String62()
		{
			return ProtectedStrings.cache[62] ?? ProtectedStrings.Decode(62, 749, 6);
		}

		public static string String64()
		{
			return ProtectedStrings.cache[64] ?? ProtectedStrings.Decode(64, 768, 12);
		}

		/// <summary>
		/// Bytes 796 to 806 (11); 780 + 16 from slot 65 gives the start.
		/// </summary>
		public static string String66()
		{
			return ProtectedStrings.cache[66] ?? ProtectedStrings.Decode(66, 796, 11);
		}

		public static string String68()
		{
			return ProtectedStrings.cache[68] ?? ProtectedStrings.Decode(68, 817, 10);
		}

		public static string String70()
		{
			return ProtectedStrings.cache[70] ?? ProtectedStrings.Decode(70, 841, 12);
		}

		public static string String72()
		{
			return ProtectedStrings.cache[72] ?? ProtectedStrings.Decode(72, 859, 13);
		}

		/// <summary>
		/// Bytes 889 to 896 (8), after slot 73's 17 bytes from 872.
		/// </summary>
		public static string String74()
		{
			return ProtectedStrings.cache[74] ?? ProtectedStrings.Decode(74, 889, 8);
		}

		public static string String76()
		{
			return ProtectedStrings.cache[76] ?? ProtectedStrings.Decode(76, 907, 14);
		}

		public static string String78()
		{
			return ProtectedStrings.cache[78] ?? ProtectedStrings.Decode(78, 933, 9);
		}

		public static string String80()
		{
			return ProtectedStrings.cache[80] ?? ProtectedStrings.Decode(80, 958, 10);
		}

		public static string String82()
		{
			return ProtectedStrings.cache[82] ?? ProtectedStrings.Decode(82, 972, 12);
		}

		/// <summary>
		/// A single byte at 993, so this slot yields at most one character.
		/// </summary>
		public static string String84()
		{
			return ProtectedStrings.cache[84] ?? ProtectedStrings.Decode(84, 993, 1);
		}

		/// <summary>
		/// The longest range in the table: 31 bytes, 1009 to 1039, ending where slot 87 starts at
		/// 1040.
		/// </summary>
		public static string String86()
		{
			return ProtectedStrings.cache[86] ?? ProtectedStrings.Decode(86, 1009, 31);
		}

		/// <summary>
		/// Four bytes at 1060 to 1063, after slot 87's 1040 + 20.
		/// </summary>
		public static string String88()
		{
			return ProtectedStrings.cache[88] ?? ProtectedStrings.Decode(88, 1060, 4);
		}

		public static string String90()
		{
			return ProtectedStrings.cache[90] ?? ProtectedStrings.Decode(90, 1072, 6);
		}

		/// <summary>
		/// Bytes 1082 to 1084 (3), followed directly by slot 93's three bytes at 1085.
		/// </summary>
		public static string String92()
		{
			return ProtectedStrings.cache[92] ?? ProtectedStrings.Decode(92, 1082, 3);
		}

		public static string String94()
		{
			return ProtectedStrings.cache[94] ?? ProtectedStrings.Decode(94, 1088, 10);
		}

		/// <summary>
		/// Bytes 1117 to 1132 (16); slot 95 runs 1098 to 1116 before it.
		/// </summary>
		public static string String96()
		{
			return ProtectedStrings.cache[96] ?? ProtectedStrings.Decode(96, 1117, 16);
		}

		public static string String98()
		{
			return ProtectedStrings.cache[98] ?? ProtectedStrings.Decode(98, 1144, 19);
		}

		public static string String100()
		{
			return ProtectedStrings.cache[100] ?? ProtectedStrings.Decode(100, 1181, 11);
		}

		/// <summary>
		/// Last even slot of the run; 1209 + 21 = 1230, where slot 103 picks up.
		/// </summary>
		public static string String102()
		{
			return ProtectedStrings.cache[102] ?? ProtectedStrings.Decode(102, 1209, 21);
		}

		/// <summary>
		/// First of the odd slots 53 to 103, placed after the evens in the file; 622 to 639 (18
		/// bytes) fills the gap between slots 52 and 54.
		/// </summary>
		public static string String53()
		{
			return ProtectedStrings.cache[53] ?? ProtectedStrings.Decode(53, 622, 18);
		}

		public static string String55()
		{
			return ProtectedStrings.cache[55] ?? ProtectedStrings.Decode(55, 660, 10);
		}

		public static string String57()
		{
			return ProtectedStrings.cache[57] ?? ProtectedStrings.Decode(57, 684, 13);
		}

		public static string String59()
		{
			return ProtectedStrings.cache[59] ?? ProtectedStrings.Decode(59, 717, 14);
		}

		/// <summary>
		/// Five bytes at 744 to 748, between slot 60 (731 + 13 = 744) and slot 62 at 749.
		/// </summary>
		public static string String61()
		{
			return ProtectedStrings.cache[61] ?? ProtectedStrings.Decode(61, 744, 5);
		}

		public static string String63()
		{
			return ProtectedStrings.cache[63] ?? ProtectedStrings.Decode(63, 755, 13);
		}

		public static string String65()
		{
			return ProtectedStrings.cache[65] ?? ProtectedStrings.Decode(65, 780, 16);
		}

		public static string String67()
		{
			return ProtectedStrings.cache[67] ?? ProtectedStrings.Decode(67, 807, 10);
		}

		public static string String69()
		{
			return ProtectedStrings.cache[69] ?? ProtectedStrings.Decode(69, 827, 14);
		}

		public static string String71()
		{
			return ProtectedStrings.cache[71] ?? ProtectedStrings.Decode(71, 853, 6);
		}

		public static string String73()
		{
			return ProtectedStrings.cache[73] ?? ProtectedStrings.Decode(73, 872, 17);
		}

		public static string String75()
		{
			return ProtectedStrings.cache[75] ?? ProtectedStrings.Decode(75, 897, 10);
		}

		public static string String77()
		{
			return ProtectedStrings.cache[77] ?? ProtectedStrings.Decode(77, 921, 12);
		}

		public static string String79()
		{
			return ProtectedStrings.cache[79] ?? ProtectedStrings.Decode(79, 942, 16);
		}

		/// <summary>
		/// Bytes 968 to 971 (4); 958 + 10 from slot 80 gives this start.
		/// </summary>
		public static string String81()
		{
			return ProtectedStrings.cache[81] ?? ProtectedStrings.Decode(81, 968, 4);
		}

		public static string String83()
		{
			return ProtectedStrings.cache[83] ?? ProtectedStrings.Decode(83, 984, 9);
		}

		public static string String85()
		{
			return ProtectedStrings.cache[85] ?? ProtectedStrings.Decode(85, 994, 15);
		}

		/// <summary>
		/// Bytes 1040 to 1059 (20), directly after the 31-byte slot 86.
		/// </summary>
		public static string String87()
		{
			return ProtectedStrings.cache[87] ?? ProtectedStrings.Decode(87, 1040, 20);
		}

		public static string String89()
		{
			return ProtectedStrings.cache[89] ?? ProtectedStrings.Decode(89, 1064, 8);
		}

		public static string String91()
		{
			return ProtectedStrings.cache[91] ?? ProtectedStrings.Decode(91, 1078, 4);
		}

		public static string String93()
		{
			return ProtectedStrings.cache[93] ?? ProtectedStrings.Decode(93, 1085, 3);
		}

		/// <summary>
		/// Bytes 1098 to 1116 (19), between slot 94 ending at 1098 and slot 96.
		/// </summary>
		public static string String95()
		{
			return ProtectedStrings.cache[95] ?? ProtectedStrings.Decode(95, 1098, 19);
		}

		public static string String97()
		{
			return ProtectedStrings.cache[97] ?? ProtectedStrings.Decode(97, 1133, 11);
		}

		public static string String99()
		{
			return ProtectedStrings.cache[99] ?? ProtectedStrings.Decode(99, 1163, 18);
		}

		public static string String101()
		{
			return ProtectedStrings.cache[101] ?? ProtectedStrings.Decode(101, 1192, 17);
		}

		/// <summary>
		/// Ends the odd run at 1230 to 1241 (12 bytes), and slot 104 continues at 1242.
		/// </summary>
		public static string String103()
		{
			return ProtectedStrings.cache[103] ?? ProtectedStrings.Decode(103, 1230, 12);
		}

		/// <summary>
		/// Slots 2 and 3 reappear here out of file order; this one-byte range at 56 yields at most
		/// one character.
		/// </summary>
		public static string String2()
		{
			return ProtectedStrings.cache[2] ?? ProtectedStrings.Decode(2, 56, 1);
		}

		/// <summary>
		/// Length 0 at offset 57 reads no bytes, so slot 4 also starts at 57 and the two ranges
		/// share a start without overlapping.
		/// </summary>
		public static string String3()
		{
			return ProtectedStrings.cache[3] ?? ProtectedStrings.Decode(3, 57, 0);
		}

		/// <summary>
		/// Slots 104 to 164 follow in plain order; 104 spans 1242 to 1253 (12 bytes).
		/// </summary>
		public static string String104()
		{
			return ProtectedStrings.cache[104] ?? ProtectedStrings.Decode(104, 1242, 12);
		}

		public static string String105()
		{
			return ProtectedStrings.cache[105] ?? ProtectedStrings.Decode(105, 1254, 17);
		}

		/// <summary>
		/// First of three five-byte slots in a row, 106, 107 and 108, at 1271, 1276 and 1281.
		/// </summary>
		public static string String106()
		{
			return ProtectedStrings.cache[106] ?? ProtectedStrings.Decode(106, 1271, 5);
		}

		public static string String107()
		{
			return ProtectedStrings.cache[107] ?? ProtectedStrings.Decode(107, 1276, 5);
		}

		public static string String108()
		{
			return ProtectedStrings.cache[108] ?? ProtectedStrings.Decode(108, 1281, 5);
		}

		public static string String109()
		{
			return ProtectedStrings.cache[109] ?? ProtectedStrings.Decode(109, 1286, 6);
		}

		public static string String110()
		{
			return ProtectedStrings.cache[110] ?? ProtectedStrings.Decode(110, 1292, 11);
		}

		public static string String111()
		{
			return ProtectedStrings.cache[111] ?? ProtectedStrings.Decode(111, 1303, 9);
		}

		/// <summary>
		/// Bytes 1312 to 1327 (16); slots 113 and 114 each follow with 19 bytes.
		/// </summary>
		public static string String112()
		{
			return ProtectedStrings.cache[112] ?? ProtectedStrings.Decode(112, 1312, 16);
		}

		public static string String113()
		{
			return ProtectedStrings.cache[113] ?? ProtectedStrings.Decode(113, 1328, 19);
		}

		public static string String114()
		{
			return ProtectedStrings.cache[114] ?? ProtectedStrings.Decode(114, 1347, 19);
		}

		public static string String115()
		{
			return ProtectedStrings.cache[115] ?? ProtectedStrings.Decode(115, 1366, 17);
		}

		public static string String116()
		{
			return ProtectedStrings.cache[116] ?? ProtectedStrings.Decode(116, 1383, 10);
		}

		public static string String117()
		{
			return ProtectedStrings.cache[117] ?? ProtectedStrings.Decode(117, 1393, 15);
		}

		public static string String118()
		{
			return ProtectedStrings.cache[118] ?? ProtectedStrings.Decode(118, 1408, 14);
		}

		public static string String119()
		{
			return ProtectedStrings.cache[119] ?? ProtectedStrings.Decode(119, 1422, 14);
		}

		/// <summary>
		/// Bytes 1436 to 1459 (24), one of the longer ranges; 1436 + 24 = 1460 starts slot 121.
		/// </summary>
		public static string String120()
		{
			return ProtectedStrings.cache[120] ?? ProtectedStrings.Decode(120, 1436, 24);
		}

		public static string String121()
		{
			return ProtectedStrings.cache[121] ?? ProtectedStrings.Decode(121, 1460, 11);
		}

		public static string String122()
		{
			return ProtectedStrings.cache[122] ?? ProtectedStrings.Decode(122, 1471, 10);
		}

		public static string String123()
		{
			return ProtectedStrings.cache[123] ?? ProtectedStrings.Decode(123, 1481, 17);
		}

		public static string String124()
		{
			return ProtectedStrings.cache[124] ?? ProtectedStrings.Decode(124, 1498, 6);
		}

		public static string String125()
		{
			return ProtectedStrings.cache[125] ?? ProtectedStrings.Decode(125, 1504, 12);
		}

		/// <summary>
		/// Bytes 1516 to 1536 (21), after slot 125's 1504 + 12.
		/// </summary>
		public static string String126()
		{
			return ProtectedStrings.cache[126] ?? ProtectedStrings.Decode(126, 1516, 21);
		}

		public static string String127()
		{
			return ProtectedStrings.cache[127] ?? ProtectedStrings.Decode(127, 1537, 15);
		}

		public static string String128()
		{
			return ProtectedStrings.cache[128] ?? ProtectedStrings.Decode(128, 1552, 13);
		}

		public static string String129()
		{
			return ProtectedStrings.cache[129] ?? ProtectedStrings.Decode(129, 1565, 7);
		}

		public static string String130()
		{
			return ProtectedStrings.cache[130] ?? ProtectedStrings.Decode(130, 1572, 10);
		}

		public static string String131()
		{
			return ProtectedStrings.cache[131] ?? ProtectedStrings.Decode(131, 1582, 19);
		}

		public static string String132()
		{
			return ProtectedStrings.cache[132] ?? ProtectedStrings.Decode(132, 1601, 18);
		}

		public static string String133()
		{
			return ProtectedStrings.cache[133] ?? ProtectedStrings.Decode(133, 1619, 19);
		}

		public static string String134()
		{
			return ProtectedStrings.cache[134] ?? ProtectedStrings.Decode(134, 1638, 18);
		}

		public static string String135()
		{
			return ProtectedStrings.cache[135] ?? ProtectedStrings.Decode(135, 1656, 10);
		}

		public static string String136()
		{
			return ProtectedStrings.cache[136] ?? ProtectedStrings.Decode(136, 1666, 8);
		}

		/// <summary>
		/// Bytes 1674 to 1678 (5), between slot 136 ending at 1674 and slot 138 at 1679.
		/// </summary>
		public static string String137()
		{
			return ProtectedStrings.cache[137] ?? ProtectedStrings.Decode(137, 1674, 5);
		}

		public static string String138()
		{
			return ProtectedStrings.cache[138] ?? ProtectedStrings.Decode(138, 1679, 14);
		}

		public static string String139()
		{
			return ProtectedStrings.cache[139] ?? ProtectedStrings.Decode(139, 1693, 11);
		}

		/// <summary>
		/// Bytes 1704 to 1726 (23), starting a run of ranges of 20 bytes or more through slot 151.
		/// </summary>
		public static string String140()
		{
			return ProtectedStrings.cache[140] ?? ProtectedStrings.Decode(140, 1704, 23);
		}

		public static string String141()
		{
			return ProtectedStrings.cache[141] ?? ProtectedStrings.Decode(141, 1727, 20);
		}

		public static string String142()
		{
			return ProtectedStrings.cache[142] ?? ProtectedStrings.Decode(142, 1747, 21);
		}

		public static string String143()
		{
			return ProtectedStrings.cache[143] ?? ProtectedStrings.Decode(143, 1768, 21);
		}

		public static string String144()
		{
			return ProtectedStrings.cache[144] ?? ProtectedStrings.Decode(144, 1789, 24);
		}

		public static string String145()
		{
			return ProtectedStrings.cache[145] ?? ProtectedStrings.Decode(145, 1813, 20);
		}

		public static string String146()
		{
			return ProtectedStrings.cache[146] ?? ProtectedStrings.Decode(146, 1833, 20);
		}

		public static string String147()
		{
			return ProtectedStrings.cache[147] ?? ProtectedStrings.Decode(147, 1853, 20);
		}

		public static string String148()
		{
			return ProtectedStrings.cache[148] ?? ProtectedStrings.Decode(148, 1873, 20);
		}

		/// <summary>
		/// Bytes 1893 to 1917 (25), the longest slot from 104 upward.
		/// </summary>
		public static string String149()
		{
			return ProtectedStrings.cache[149] ?? ProtectedStrings.Decode(149, 1893, 25);
		}

		public static string String150()
		{
			return ProtectedStrings.cache[150] ?? ProtectedStrings.Decode(150, 1918, 21);
		}

		public static string String151()
		{
			return ProtectedStrings.cache[151] ?? ProtectedStrings.Decode(151, 1939, 23);
		}

		public static string String152()
		{
			return ProtectedStrings.cache[152] ?? ProtectedStrings.Decode(152, 1962, 14);
		}

		public static string String153()
		{
			return ProtectedStrings.cache[153] ?? ProtectedStrings.Decode(153, 1976, 7);
		}

		public static string String154()
		{
			return ProtectedStrings.cache[154] ?? ProtectedStrings.Decode(154, 1983, 15);
		}

		public static string String155()
		{
			return ProtectedStrings.cache[155] ?? ProtectedStrings.Decode(155, 1998, 8);
		}

		/// <summary>
		/// Bytes 2006 to 2014 (9), inside a run of short ranges of 7 to 9 bytes each from slot 155
		/// to slot 159.
		/// </summary>
		public static string String156()
		{
			return ProtectedStrings.cache[156] ?? ProtectedStrings.Decode(156, 2006, 9);
		}

		public static string String157()
		{
			return ProtectedStrings.cache[157] ?? ProtectedStrings.Decode(157, 2015, 7);
		}

		public static string String158()
		{
			return ProtectedStrings.cache[158] ?? ProtectedStrings.Decode(158, 2022, 7);
		}

		public static string String159()
		{
			return ProtectedStrings.cache[159] ?? ProtectedStrings.Decode(159, 2029, 8);
		}

		/// <summary>
		/// Bytes 2037 to 2059 (23), starting where the short run of slots 155 to 159 ends.
		/// </summary>
		public static string String160()
		{
			return ProtectedStrings.cache[160] ?? ProtectedStrings.Decode(160, 2037, 23);
		}

		public static string String161()
		{
			return ProtectedStrings.cache[161] ?? ProtectedStrings.Decode(161, 2060, 21);
		}

		/// <summary>
		/// Three bytes at 2081 to 2083; slot 161 ends at 2060 + 21 = 2081.
		/// </summary>
		public static string String162()
		{
			return ProtectedStrings.cache[162] ?? ProtectedStrings.Decode(162, 2081, 3);
		}

		public static string String163()
		{
			return ProtectedStrings.cache[163] ?? ProtectedStrings.Decode(163, 2084, 8);
		}

		/// <summary>
		/// Highest slot. Its end, 2092 + 21 = 2113, closes all 165 ranges, so data must hold at
		/// least 2113 bytes or this call throws from GetString.
		/// </summary>
		public static string String164()
		{
			return ProtectedStrings.cache[164] ?? ProtectedStrings.Decode(164, 2092, 21);
		}

		/// <summary>
		/// File order returns to slot 4, which begins at 57, where the zero-length slot 3 also
		/// sits, and covers 57 to 68.
		/// </summary>
		public static string String4()
		{
			return ProtectedStrings.cache[4] ?? ProtectedStrings.Decode(4, 57, 12);
		}

		public static string String5()
		{
			return ProtectedStrings.cache[5] ?? ProtectedStrings.Decode(5, 69, 12);
		}

		public static string String6()
		{
			return ProtectedStrings.cache[6] ?? ProtectedStrings.Decode(6, 81, 11);
		}

		public static string String7()
		{
			return ProtectedStrings.cache[7] ?? ProtectedStrings.Decode(7, 92, 14);
		}

		public static string String8()
		{
			return ProtectedStrings.cache[8] ?? ProtectedStrings.Decode(8, 106, 7);
		}

		public static string String9()
		{
			return ProtectedStrings.cache[9] ?? ProtectedStrings.Decode(9, 113, 17);
		}

		/// <summary>
		/// Bytes 130 to 150 (21). The index passed to Decode must match the cache index read before
		/// ??, or one slot would fill while this one stays null.
		/// </summary>
		public static string String10()
		{
			return ProtectedStrings.cache[10] ?? ProtectedStrings.Decode(10, 130, 21);
		}

		public static string String11()
		{
			return ProtectedStrings.cache[11] ?? ProtectedStrings.Decode(11, 151, 18);
		}

		public static string String12()
		{
			return ProtectedStrings.cache[12] ?? ProtectedStrings.Decode(12, 169, 13);
		}

		/// <summary>
		/// Bytes 182 to 200 (19), after slot 12's 169 + 13.
		/// </summary>
		public static string String13()
		{
			return ProtectedStrings.cache[13] ?? ProtectedStrings.Decode(13, 182, 19);
		}

		public static string String14()
		{
			return ProtectedStrings.cache[14] ?? ProtectedStrings.Decode(14, 201, 8);
		}

		public static string String15()
		{
			return ProtectedStrings.cache[15] ?? ProtectedStrings.Decode(15, 209, 7);
		}

		public static string String16()
		{
			return ProtectedStrings.cache[16] ?? ProtectedStrings.Decode(16, 216, 17);
		}

		public static string String17()
		{
			return ProtectedStrings.cache[17] ?? ProtectedStrings.Decode(17, 233, 4);
		}

		public static string String18()
		{
			return ProtectedStrings.cache[18] ?? ProtectedStrings.Decode(18, 237, 10);
		}

		public static string String19()
		{
			return ProtectedStrings.cache[19] ?? ProtectedStrings.Decode(19, 247, 11);
		}

		public static string String20()
		{
			return ProtectedStrings.cache[20] ?? ProtectedStrings.Decode(20, 258, 3);
		}

		/// <summary>
		/// Bytes 261 to 274 (14), after the three-byte slot 20 at 258.
		/// </summary>
		public static string String21()
		{
			return ProtectedStrings.cache[21] ?? ProtectedStrings.Decode(21, 261, 14);
		}

		public static string String22()
		{
			return ProtectedStrings.cache[22] ?? ProtectedStrings.Decode(22, 275, 19);
		}

		public static string String23()
		{
			return ProtectedStrings.cache[23] ?? ProtectedStrings.Decode(23, 294, 19);
		}

		public static string String24()
		{
			return ProtectedStrings.cache[24] ?? ProtectedStrings.Decode(24, 313, 16);
		}

		public static string String25()
		{
			return ProtectedStrings.cache[25] ?? ProtectedStrings.Decode(25, 329, 15);
		}

		public static string String26()
		{
			return ProtectedStrings.cache[26] ?? ProtectedStrings.Decode(26, 344, 16);
		}

		public static string String27()
		{
			return ProtectedStrings.cache[27] ?? ProtectedStrings.Decode(27, 360, 3);
		}

		/// <summary>
		/// One byte at 363, between slot 27 (360 to 362) and slot 29 (364 to 366).
		/// </summary>
		public static string String28()
		{
			return ProtectedStrings.cache[28] ?? ProtectedStrings.Decode(28, 363, 1);
		}

		public static string String29()
		{
			return ProtectedStrings.cache[29] ?? ProtectedStrings.Decode(29, 364, 3);
		}

		public static string String30()
		{
			return ProtectedStrings.cache[30] ?? ProtectedStrings.Decode(30, 367, 15);
		}

		public static string String31()
		{
			return ProtectedStrings.cache[31] ?? ProtectedStrings.Decode(31, 382, 14);
		}

		/// <summary>
		/// Bytes 396 to 417, one of two 22-byte ranges in slots 4 to 51; the other is slot 37 at
		/// 428.
		/// </summary>
		public static string String32()
		{
			return ProtectedStrings.cache[32] ?? ProtectedStrings.Decode(32, 396, 22);
		}

		public static string String33()
		{
			return ProtectedStrings.cache[33] ?? ProtectedStrings.Decode(33, 418, 3);
		}

		/// <summary>
		/// One byte at 421, flanked by the three-byte slots 33 and 35.
		/// </summary>
		public static string String34()
		{
			return ProtectedStrings.cache[34] ?? ProtectedStrings.Decode(34, 421, 1);
		}

		public static string String35()
		{
			return ProtectedStrings.cache[35] ?? ProtectedStrings.Decode(35, 422, 3);
		}

		public static string String36()
		{
			return ProtectedStrings.cache[36] ?? ProtectedStrings.Decode(36, 425, 3);
		}

		/// <summary>
		/// Bytes 428 to 449 (22), the other 22-byte slot in this run besides slot 32.
		/// </summary>
		public static string String37()
		{
			return ProtectedStrings.cache[37] ?? ProtectedStrings.Decode(37, 428, 22);
		}

		public static string String38()
		{
			return ProtectedStrings.cache[38] ?? ProtectedStrings.Decode(38, 450, 12);
		}

		public static string String39()
		{
			return ProtectedStrings.cache[39] ?? ProtectedStrings.Decode(39, 462, 8);
		}

		public static string String40()
		{
			return ProtectedStrings.cache[40] ?? ProtectedStrings.Decode(40, 470, 8);
		}

		public static string String41()
		{
			return ProtectedStrings.cache[41] ?? ProtectedStrings.Decode(41, 478, 10);
		}

		public static string String42()
		{
			return ProtectedStrings.cache[42] ?? ProtectedStrings.Decode(42, 488, 8);
		}

		public static string String43()
		{
			return ProtectedStrings.cache[43] ?? ProtectedStrings.Decode(43, 496, 13);
		}

		public static string String44()
		{
			return ProtectedStrings.cache[44] ?? ProtectedStrings.Decode(44, 509, 4);
		}

		/// <summary>
		/// One byte at 513; slot 44 ends there (509 + 4) and slot 46 starts at 514.
		/// </summary>
		public static string String45()
		{
			return ProtectedStrings.cache[45] ?? ProtectedStrings.Decode(45, 513, 1);
		}

		public static string String46()
		{
			return ProtectedStrings.cache[46] ?? ProtectedStrings.Decode(46, 514, 15);
		}

		public static string String47()
		{
			return ProtectedStrings.cache[47] ?? ProtectedStrings.Decode(47, 529, 12);
		}

		public static string String48()
		{
			return ProtectedStrings.cache[48] ?? ProtectedStrings.Decode(48, 541, 11);
		}

		public static string String49()
		{
			return ProtectedStrings.cache[49] ?? ProtectedStrings.Decode(49, 552, 12);
		}

		public static string String50()
		{
			return ProtectedStrings.cache[50] ?? ProtectedStrings.Decode(50, 564, 17);
		}

		/// <summary>
		/// Bytes 581 to 599 (19), the last slot in file order; its end at 600 is where slot 52
		/// begins.
		/// </summary>
		public static string String51()
		{
			return ProtectedStrings.cache[51] ?? ProtectedStrings.Decode(51, 581, 19);
		}
	}
}
