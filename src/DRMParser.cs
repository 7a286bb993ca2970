/*
 * Reads a bigfile entry's first four bytes to tell plain DRM data from CDRM-compressed data,
 * inflates CDRM segments into a memory stream, parses the DRM section table into DRMEntry records,
 * and copies single sections out. A caller checks the entry type, decompresses CDRM when needed,
 * then passes the resulting stream to ListEntries and, for each entry, to ExtractEntry.
 * ListEntries derives every offset by walking back from the end of the stream, so the sections
 * must sit packed at the tail in table order.
 */
using System.IO;
using zlib; // for CDRM

namespace UnpackTRU
{
	class DRMParser
	{
		public static bool IsEntryDRM(string bigfile000Name, BigfileEntry entry)
		{
			// Entries shorter than four bytes cannot hold the tag, so they are rejected without
			// opening the file.
			if (entry.length < 4)
			{
				return false;
			}

			// entry.bigfileID selects which numbered bigfile part holds the data; its name is
			// derived from the first part's name.
			string bigfileName = BigfileParser.DeriveBigfileName(bigfile000Name, entry.bigfileID);
			FileStream bigFile = new FileStream(bigfileName, FileMode.Open, FileAccess.Read);
			bigFile.Position = entry.offset;
			byte[] magicBytes = new byte[4];
			bigFile.Read(magicBytes, 0, magicBytes.Length);
			bigFile.Close();
			bigFile.Dispose();

			// Plain DRM data starts with the little-endian 32-bit value 19, the same value
			// ListEntries checks.
			return (magicBytes[0] == 19 && magicBytes[1] == 0 && magicBytes[2] == 0 && magicBytes[3] == 0);
		}

		public static bool IsEntryCDRM(string bigfile000Name, BigfileEntry entry)
		{
			if (entry.length < 4)
			{
				return false;
			}

			string bigfileName = BigfileParser.DeriveBigfileName(bigfile000Name, entry.bigfileID);
			FileStream bigFile = new FileStream(bigfileName, FileMode.Open, FileAccess.Read);
			bigFile.Position = entry.offset;
			byte[] magicBytes = new byte[4];
			bigFile.Read(magicBytes, 0, magicBytes.Length);
			bigFile.Close();
			bigFile.Dispose();

			return (magicBytes[0] == (byte)'C' && magicBytes[1] == (byte)'D' && magicBytes[2] == (byte)'R' && magicBytes[3] == (byte)'M');
		}

		/// <summary>
		/// Returns null for an impossible segment count, a segment type other than 2, or a segment
		/// size past the end. Closing the reader also closes the input stream. The returned stream
		/// is rewound to 0.
		/// </summary>
		public static Stream DecompressCDRM(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream);
			// Skips the four-byte tag and the four bytes after it.
			reader.BaseStream.Position = 8;

			// read CDRM meta data
			int cdrmChunks = reader.ReadInt32(); // count (number of concatenated zlib stream segments)
			// Each table row takes 8 bytes, so a count whose rows cannot fit in the remaining
			// bytes is rejected before the arrays are allocated.
			if (cdrmChunks < 0 || cdrmChunks > (reader.BaseStream.Length - reader.BaseStream.Position) / 8)
			{
				reader.Close();
				return null;
			}
			byte[] cdrmStreamIDs = new byte[cdrmChunks]; // types of each zlib stream segment
			int[] cdrmStreamSizes = new int[cdrmChunks]; // length of each zlib stream segment
			// Skips four bytes after the count, so the table starts at offset 16.
			reader.BaseStream.Position += 4;
			for (int i = 0; i < cdrmChunks; i++)
			{
				cdrmStreamIDs[i] = reader.ReadByte();
				// Each row holds one type byte, three ignored bytes and a 32-bit size.
				reader.BaseStream.Position += 3;
				cdrmStreamSizes[i] = reader.ReadInt32();
			}

			// check CDRM stream segment IDs for type
			foreach (byte streamID in cdrmStreamIDs)
			{
				// The stream is rejected as a whole before any output is produced.
				if (streamID != 2)
				{
					reader.Close();
					return null;
				}
			}

			MemoryStream destStream = new MemoryStream();
			for (int i = 0; i < cdrmStreamIDs.Length; ++i)
			{
				int cdrmStreamSize = cdrmStreamSizes[i];

				// Each segment starts at the next multiple of 16, e.g. position 37 gives
				// (37+15)>>4<<4 = 48; with one table row the table ends at 24 and the segment
				// starts at 32.
				long pos = ((reader.BaseStream.Position + 15) >> 4) << 4; // align position to 16 bytes
				// The size is checked against the aligned position so ReadBytes gets the full
				// segment.
				if (cdrmStreamSize < 0 || cdrmStreamSize > reader.BaseStream.Length - pos)
				{
					reader.Close();
					return null;
				}
				reader.BaseStream.Position = pos;
				byte[] sourceBuffer = reader.ReadBytes(cdrmStreamSize);

				// Each segment gets its own inflater writing into the shared destStream, so the
				// outputs are concatenated in segment order.
				ZOutputStream zlibStream = new ZOutputStream(destStream);
				zlibStream.Write(sourceBuffer, 0, sourceBuffer.Length);
			}
			reader.Close();
			destStream.Flush();
			destStream.Position = 0;
			return destStream;
		}

		/// <summary>
		/// Returns null for a wrong magic, an impossible count, a negative length or offsets that
		/// run below zero.
		/// </summary>
		public static DRMEntry[] ListEntries(Stream stream)
		{
			BinaryReader reader = new BinaryReader(stream);

			uint magic = reader.ReadUInt32();
			if (magic != 19)
			{
				return null;
			}

			// Skips four 32-bit fields, so the count is read from offset 20.
			reader.BaseStream.Position += (4 * 4);

			int numEntries = reader.ReadInt32();
			// Each table row is 20 bytes: length, type byte, 3 ignored bytes, type byte, 3-byte
			// skip, hash, 4 ignored bytes.
			if (numEntries < 0 || numEntries > (reader.BaseStream.Length - reader.BaseStream.Position) / 20)
			{
				return null;
			}
			DRMEntry[] entries = new DRMEntry[numEntries];

			for (int i = 0; i < numEntries; i++)
			{
				int entryLength = reader.ReadInt32(); // bytes length

				byte entryTypeX = reader.ReadByte();
				reader.BaseStream.Position += 3;

				byte entryTypeY = reader.ReadByte();

				byte[] u24 = reader.ReadBytes(3);
				// Little-endian 24-bit value, e.g. bytes 0x10, 0x02, 0x00 give 0x000210 = 528.
				int skipBefore = ((int)u24[0]) | (((int)u24[1]) << 8) | (((int)u24[2]) << 16);
				uint entryHash = reader.ReadUInt32();
				reader.BaseStream.Position += 4;

				// Low byte comes from row offset 4 and high byte from offset 8, e.g. 0x0C and 0x30
				// give 0x300C, a Scene.
				int entryType = entryTypeX | (entryTypeY << 8);

				DRMEntry entry = new DRMEntry();
				entry.id = i;
				entry.skipBefore = skipBefore;
				entry.length = entryLength;
				entry.hashcode = entryHash;
				entry.typeCode = (ushort)entryType;
				switch (entryType)
				{
					case 12300: // 0x300C
						entry.type = DRMEntryType.Scene;
						break;
						
					case 13324: // 0x340C
						entry.type = DRMEntryType.Mesh;
						break;

					case 2565: // 0x0A05
						entry.type = DRMEntryType.PCD9;
						break;

					case 9226: // 0x240A
						entry.type = DRMEntryType.Material;
						break;

					case 9: // 0x0009
						entry.type = DRMEntryType.Shaders;
						break;

					// Unlisted codes become Other, but typeCode keeps the raw value.
					default:
						entry.type = DRMEntryType.Other;
						break;
				}

				entries[i] = entry;
			}

			// Sections lie back to back at the end of the stream, each preceded by skipBefore
			// padding bytes. For example, a stream of 1000 bytes whose last entry has length 100
			// and skip 12 gives that entry offset 900, and the previous entry must then end at
			// 888.
			int entryOffset = (int)stream.Length;
			for (int i = numEntries-1; i >= 0; i--)
			{
				if (entries[i].length < 0)
				{
					return null;
				}
				entryOffset -= entries[i].length;
				if (entryOffset < 0)
				{
					return null;
				}
				entries[i].offset = entryOffset;
				entryOffset -= entries[i].skipBefore;
				if (entryOffset < 0)
				{
					return null;
				}
			}

			return entries;
		}

		/// <summary>
		/// Copies entry.length bytes at entry.offset into a new MemoryStream and leaves the input
		/// stream's position moved.
		/// </summary>
		public static Stream ExtractEntry(Stream stream, DRMEntry entry)
		{
			// Comparing against Length minus offset avoids adding offset and length, which could
			// overflow int.
			if (entry.offset < 0 || entry.length < 0 || entry.length > stream.Length - entry.offset)
			{
				throw new InvalidDataException("DRM entry lies outside the section data.");
			}

			stream.Position = entry.offset;

			byte[] block = new byte[entry.length];
			stream.Read(block, 0, block.Length);
			return new MemoryStream(block);
		}
	}
}
