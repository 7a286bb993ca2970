/*
 * Holds one DRM section's table fields plus its computed data offset.
 */
namespace UnpackTRU
{
	class DRMEntry
	{
		public int id;
		public DRMEntryType type;
		public ushort typeCode;
		public int offset;
		public uint hashcode;
		public int skipBefore;
		public int length;
	}
}
