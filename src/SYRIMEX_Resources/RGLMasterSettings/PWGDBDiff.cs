/*
 * Builds and parses a paged binary database image made of a 32-byte header, one 32-byte index
 * record per page, and data pages. Each page starts with 0x55 0xAA, an element count and an 8-byte
 * descriptor per element that points to the element's payload. A payload is either a compressed
 * block (a 32-byte description followed by the element's M bytes, behind an 8-byte length/CRC
 * header) or a diff record listing single-byte changes. To write, a Calculate*DataPageIndex method
 * runs first to compress elements and fill in offsets and sizes; HeaderToBuffer, IndexToBuffer,
 * PageToBuffer* and RuleToBuffer then serialize those values. To read, BufferToHeader,
 * BufferToIndex, BufferToPage and BufferToRule are called in that order. The 68-byte rule block
 * held in each page's first element also supplies the MD5 areas, the diff areas and the checksum
 * formula.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;

using PWGCHECKSUM;
using CRCCOMPUTE;
using MD5COMPUTE;
using CommonResources;

using Ionic.Crc;
using Ionic.Zlib;

using System.Linq;
using System.Text;


namespace VELTETO
{
	
	
	/// <summary>
	/// Stateless apart from OriRule, which RuleToStruct overwrites on every OriginalMD5 call, and
	/// the helper objects created by the field initializers.
	/// </summary>
	public class PWGDBDiff  
	{
			
		#region Declarations
			
		/// <summary>
		/// Every DllImport below binds to this library. It is loaded on the first call of any of
		/// the three entry points, not when the class is constructed.
		/// </summary>
		const string DllName = "RgldbfDLL.dll";
		
		/// <summary>
		/// Equals 8 MiB (2^23 bytes).
		/// </summary>
		public const int MaxDatabaseSize = 8388608;
		/// <summary>
		/// Equals 16 MiB (2^24 bytes). BufferToPage uses it as the step between candidate page
		/// positions in a larger image.
		/// </summary>
		public const int MaxSoftwareSize = 16777216;
		public const string DefaultSoftwareDatabase = ".dat";
		public const string DefaultDeviceDatabase = ".dev";
		public const string DefaultDatabasePack = ".pck";
		
		/// <summary>
		/// Byte arrays are blittable, so the marshaler pins them and passes them straight to native
		/// code, which can write into Result.
		/// </summary>
		[DllImport(DllName, CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
		static extern ulong GetDbRecord ( int Protocol, uint nFileSize, byte[] Result );      
		
		[DllImport(DllName, CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
		static extern ulong GetDbRecord_File ( int Protocol, byte[] pBuffer, uint nFileSize, byte[] Result );
		
		[DllImport(DllName, CharSet=CharSet.Auto, CallingConvention=CallingConvention.StdCall)]
		static extern void Cript_File ( byte[] pBuffer, uint nFileSize );
		
		/// <summary>
		/// Filled only by RuleToStruct and read by OriginalMD5. It has no meaningful content until
		/// a rule buffer has been parsed.
		/// </summary>
		Rule OriRule;	// Database record rules
		
		/// <summary>
		/// Provides the 24-bit read/write and ReverseUInt32 helpers that fix every multi-byte field
		/// layout in this class.
		/// </summary>
		CommonResources.ConvertValue ConvertFunction = new CommonResources.ConvertValue ();
		CKS Checksum = new CKS ();
		MD5Comp HashMd5 = new MD5Comp ();
		
		#endregion
		
		/// <summary>
		/// All working state comes from the field initializers, so the constructor has nothing left
		/// to set up.
		/// </summary>
		public PWGDBDiff ()
		{			
		}
		
		#region From Structure to Buffer
		
		/// <summary>
		/// Header layout: bytes 0–9 Crypt, 10–11 Version, 16 zero, 17 page count, 18–19 MasterCode.
		/// Bytes 12–15 and 20–31 stay 0xFF. Version and MasterCode must hold at least two bytes or
		/// Array.Copy throws.
		/// </summary>
		public byte[] HeaderToBuffer ( Header Header )
		{
			byte[] HeaderBuffer = Enumerable.ToArray ( Enumerable.Repeat ( (byte) 0xFF, 32 ) );
			
			// A missing Crypt is written as ten 0xFF bytes instead of failing the copy below.
			if ( Header.Crypt == null )
				Header.Crypt = Enumerable.ToArray ( Enumerable.Repeat ( (byte) 0xFF, 10 ) );
			
			// Clear Data
			Array.Copy ( Header.Crypt, 0, HeaderBuffer, 0, 10 );
			Array.Copy ( Header.Version, 0, HeaderBuffer, 10, 2 );
			HeaderBuffer[16] = 0;
			// Indexnumber is a single byte, so the header can record at most 255 pages.
			// BufferToHeader reads the count back from this same offset.
			HeaderBuffer[17] = Header.Indexnumber;
			Array.Copy ( Header.MasterCode, 0, HeaderBuffer, 18, 2 );
			
			return HeaderBuffer;
			
		}
		
		/// <summary>
		/// Each index takes 32 bytes: 0–15 MD5, 16–18 PageStart and 19–21 PageSize as 24-bit
		/// values, 22–31 left 0xFF. For example, the second index begins at 32 and its PageStart
		/// sits at byte 48. An empty list yields an empty array.
		/// </summary>
		public byte[] IndexToBuffer ( List<Index> Indexes )
		{			
			int i = 0;
			
			// Clear Data
			byte[] IndexesBuffer = Enumerable.ToArray ( Enumerable.Repeat ( (byte) 0xFF, 32 * Indexes.Count ) );
						
			foreach ( Index SingleIndex in Indexes )
			{
				// Copy MD5 hash
				Array.Copy ( SingleIndex.MD5, 0, IndexesBuffer, i, 16 );
				// Copy Start Page
				ConvertFunction.WriteINT24 ( (uint) SingleIndex.PageStart, IndexesBuffer, (uint) i + 16 );
				// Copy Page Size
				ConvertFunction.WriteINT24 ( (uint) SingleIndex.PageSize, IndexesBuffer, (uint) i + 19 );
				
				// Next Index
				i += 32;
			}
			
			return IndexesBuffer;
			
		}
		
		/// <summary>
		/// Lays out each page and its index entry in place. For every element it assigns a start
		/// offset relative to the page and a byte size, compressing Ori/Mod payloads the first
		/// time. Pages and indexes are paired by position, so Indexes needs at least DataPage.Count
		/// entries. The first non-zero compression result is returned at once, leaving earlier
		/// pages already updated. Example: two elements give a 24-byte table; a 100-byte compressed
		/// Ori then starts at 24, a 3-block diff starts at 124 with size 76, and the page size is
		/// 200.
		/// </summary>
		public int CalculateSoftwareDataPageIndex ( ref List<MiniIndex> DataPage, ref List<Index> Indexes )
		{
			int Return = 0;
			int StoredElementsOffset;
			int TotalDataNumber;
			int TotalIndexNumber;
			
			TotalDataNumber = 0;
			TotalIndexNumber = 0;
			
			// Protocol
			for ( int i = 0; i<DataPage.Count; i++ )
			{
				int TotalElementsNumber = 0;
				Index SingleIndex = Indexes[i];
				MiniIndex SingleDataPage = DataPage[i];
				uint CurrentSize;
				
				// The element count is cast to a byte. PageToBufferSoftware writes it at page
				// offset 2.
				SingleDataPage.ElementNumber = (byte) SingleDataPage.Elements.Count;
				
				// Stored in the first element of the Page!!!
				StoredElementsOffset =  8 + ( 8 * SingleDataPage.ElementNumber );
				
				// Sections
				for ( int j = 0; j < SingleDataPage.ElementNumber; j++ )
				{					
					uint TotalOffset;
					
					Element SingleElement = SingleDataPage.Elements[j];
					
					// Payloads follow the descriptor table back to back, so each start is the
					// table size plus the sizes of the earlier payloads on this page.
					TotalOffset = (uint) ( StoredElementsOffset + TotalElementsNumber ); 
					SingleElement.ElementStart = new byte[3];
					ConvertFunction.WriteINT24 ( TotalOffset, SingleElement.ElementStart, 0 );
				
					// An Id not listed adds nothing, so that element gets size zero and no payload
					// is written for it later.
					switch ( SingleElement.Id )
					{						
						case 0x01:	// Ori
							// The compressed form is built only when Compressed is null. After the
							// write-back below it is cached for later layout passes and reused by
							// PageToBufferSoftware.
							if ( SingleElement.Ori.Compressed == null )
							{
								Return = CompressFileAndDesc ( SingleElement.Ori.Desc, SingleElement.Ori.M, ref SingleElement.Ori.Compressed );
								
								if ( Return != 0 )
									return Return;
							}
							
							// The compressed length already includes Compress's 8-byte header and
							// the 32-byte description.
							TotalElementsNumber = (int) ( TotalElementsNumber + SingleElement.Ori.Compressed.Length );
							break;
							
						case 0x30:	// Mod1
							if ( SingleElement.Mod1.Compressed == null )
							{
								Return = CompressFileAndDesc ( SingleElement.Mod1.Desc, SingleElement.Mod1.M, ref SingleElement.Mod1.Compressed );
								
								if ( Return != 0 )
									return Return;
							}
							
							TotalElementsNumber = (int) ( TotalElementsNumber + SingleElement.Mod1.Compressed.Length );
							break;
							
						case 0x31:	// Mod2
							if ( SingleElement.Mod2.Compressed == null )
							{
								Return = CompressFileAndDesc ( SingleElement.Mod2.Desc, SingleElement.Mod2.M, ref SingleElement.Mod2.Compressed );
								
								if ( Return != 0 )
									return Return;
							}
							
							TotalElementsNumber = (int) ( TotalElementsNumber + SingleElement.Mod2.Compressed.Length );
							break;
							
						case 0x32:	// Mod3
							if ( SingleElement.Mod3.Compressed == null )
							{
								Return = CompressFileAndDesc ( SingleElement.Mod3.Desc, SingleElement.Mod3.M, ref SingleElement.Mod3.Compressed );
								
								if ( Return != 0 )
									return Return;
							}
							
							TotalElementsNumber = (int) ( TotalElementsNumber + SingleElement.Mod3.Compressed.Length );
							break;
							
						case 0x33:	// Mod4
							if ( SingleElement.Mod4.Compressed == null )
							{
								Return = CompressFileAndDesc ( SingleElement.Mod4.Desc, SingleElement.Mod4.M, ref SingleElement.Mod4.Compressed );
								
								if ( Return != 0 )
									return Return;
							}
							
							TotalElementsNumber = (int) ( TotalElementsNumber + SingleElement.Mod4.Compressed.Length );
							break;
							
						case 0x34:	// Mod5
							if ( SingleElement.Mod5.Compressed == null )
							{
								Return = CompressFileAndDesc ( SingleElement.Mod5.Desc, SingleElement.Mod5.M, ref SingleElement.Mod5.Compressed );
								
								if ( Return != 0 )
									return Return;
							}
							
							TotalElementsNumber = (int) ( TotalElementsNumber + SingleElement.Mod5.Compressed.Length );
							break;
							
						case 0x50:	// Diff1
							// Diff payloads have a fixed 64-byte header plus 4 bytes per block,
							// which matches the layout DIFFToBuffer writes.
							TotalElementsNumber = TotalElementsNumber + ( SingleElement.Diff1.BlockList.Count * 4 + 64 );
							break;
							
						case 0x51:	// Diff2
							TotalElementsNumber = TotalElementsNumber + ( SingleElement.Diff2.BlockList.Count * 4 + 64 );
							break;
							
						case 0x52:	// Diff3
							TotalElementsNumber = TotalElementsNumber + ( SingleElement.Diff3.BlockList.Count * 4 + 64 );
							break;
							
						case 0x53:	// Diff4
							TotalElementsNumber = TotalElementsNumber + ( SingleElement.Diff4.BlockList.Count * 4 + 64 );
							break;
							
						case 0x54:	// Diff5
							TotalElementsNumber = TotalElementsNumber + ( SingleElement.Diff5.BlockList.Count * 4 + 64 );
							break;
					}				
					SingleElement.ElementSize = new byte[3];
					// Size is the running end minus this element's start. For the 124-start diff
					// in the example, that is 200 − 124 = 76.
					ConvertFunction.WriteINT24 ( (uint) ( StoredElementsOffset + TotalElementsNumber ) - TotalOffset, SingleElement.ElementSize, 0 );
				
					// Copy element
					DataPage[i].Elements[j] = SingleElement;
				}		
				
				CurrentSize = (uint) ( StoredElementsOffset + TotalElementsNumber );
				SingleIndex.PageSize = (int) CurrentSize;
				
				// The header plus every 32-byte index record sit before the first page. With 2
				// pages that is 96, so page 0 starts at 96 and page 1 at 96 + 200.
				TotalDataNumber = 32 + ( 32 * DataPage.Count );
				SingleIndex.PageStart = TotalDataNumber + TotalIndexNumber;
				
				Indexes[i] = SingleIndex;
				
				// New Data Number
				DataPage[i] = SingleDataPage;
				// Accumulates the page sizes so the next page starts immediately after this one.
				TotalIndexNumber = TotalIndexNumber + (int) CurrentSize;	
				
			}	
			
			return Return;
		}
		
		/// <summary>
		/// Same layout as CalculateSoftwareDataPageIndex, except byte 5 of the first element's
		/// Ori.Rule decides whether element 0 is part of the page. When it is zero, element 0 stays
		/// in the list but is left out of the count, the descriptor table and the payload area.
		/// Example: with three elements and byte 5 = 0, ElementNumber is 2, the table is 24 bytes,
		/// and only elements 1 and 2 get offsets. Elements[0].Ori.Rule must hold at least 32 bytes.
		/// </summary>
		public int CalculateDeviceDataPageIndex ( ref List<MiniIndex> DataPage, ref List<Index> Indexes )
		{
			int Return = 0;
			int StoredElementsOffset;
			int TotalDataNumber;
			int TotalIndexNumber = 0;
			byte[] Temp = new byte[32];
			int Starter;
			
			// Protocol
			for ( int i = 0; i<DataPage.Count; i++ )
			{
				int TotalElementsNumber = 0;
				int CurrentSize = 0;
				Index SingleIndex = Indexes[i];
				MiniIndex SingleDataPage = DataPage[i];
				
				// Normal field -> Ori PUTTOORIG, Backup field -> Mod1
				Array.Copy ( SingleDataPage.Elements[0].Ori.Rule, 0, Temp, 0, 32 );
				
				// The same byte-5 test in PageToBufferDevice must give the same answer, or the
				// written descriptors will not line up with these offsets.
				if ( Temp[5]!=0 )
				{
					// Normal Ori
					Starter = 0;
					SingleDataPage.ElementNumber = (byte) SingleDataPage.Elements.Count;
				}
				else
				{
					// Normal Backup
					Starter = 1;
					SingleDataPage.ElementNumber = (byte) SingleDataPage.Elements.Count;
					// Lowering the count shrinks the descriptor table by one 8-byte slot, matching
					// the element that is skipped.
					--SingleDataPage.ElementNumber;
				}					
				
				// Stored in the first element of the Page!!!
				StoredElementsOffset =  8 + ( 8 * SingleDataPage.ElementNumber );
				
				// Sections
				for ( int j = Starter; j < SingleDataPage.Elements.Count; j++ )
				{					
					uint TotalOffset;
					Element SingleElement = SingleDataPage.Elements[j];
					
					// Offsets are still relative to the page start. The first included element
					// begins right after the reduced descriptor table.
					TotalOffset = (uint) ( StoredElementsOffset + TotalElementsNumber ); 
					SingleElement.ElementStart = new byte[3];
					ConvertFunction.WriteINT24 ( TotalOffset, SingleElement.ElementStart, 0 );
				
					switch ( SingleElement.Id )
					{						
						case 0x01:	// Ori
							
							if ( SingleElement.Ori.Compressed == null )
							{
								Return = CompressFileAndDesc ( SingleElement.Ori.Desc, SingleElement.Ori.M, ref SingleElement.Ori.Compressed );
								
								if ( Return != 0 )
									return Return;
							}
							CurrentSize = (int) SingleElement.Ori.Compressed.Length;
							break;
							
						case 0x30:	// Mod1
							
							if ( SingleElement.Mod1.Compressed == null )
							{
								Return = CompressFileAndDesc ( SingleElement.Mod1.Desc, SingleElement.Mod1.M, ref SingleElement.Mod1.Compressed );
								
								if ( Return != 0 )
									return Return;
							}
							
							CurrentSize = (int) SingleElement.Mod1.Compressed.Length;
							break;
							
						case 0x31:	// Mod2
							
							if ( SingleElement.Mod2.Compressed == null )
							{
								Return = CompressFileAndDesc ( SingleElement.Mod2.Desc, SingleElement.Mod2.M, ref SingleElement.Mod2.Compressed );
								
								if ( Return != 0 )
									return Return;
							}
							
							CurrentSize = (int) SingleElement.Mod2.Compressed.Length;
							break;
							
						case 0x32:	// Mod3
							
							if ( SingleElement.Mod3.Compressed == null )
							{
								Return = CompressFileAndDesc ( SingleElement.Mod3.Desc, SingleElement.Mod3.M, ref SingleElement.Mod3.Compressed );
								
								if ( Return != 0 )
									return Return;
							}
							
							CurrentSize = (int) SingleElement.Mod3.Compressed.Length;
							break;
							
						case 0x33:	// Mod4
							
							if ( SingleElement.Mod4.Compressed == null )
							{
								Return = CompressFileAndDesc ( SingleElement.Mod4.Desc, SingleElement.Mod4.M, ref SingleElement.Mod4.Compressed );
								
								if ( Return != 0 )
									return Return;
							}
							
							CurrentSize = (int) SingleElement.Mod4.Compressed.Length;
							break;
							
						case 0x34:	// Mod5
							
							if ( SingleElement.Mod5.Compressed == null )
							{
								Return = CompressFileAndDesc ( SingleElement.Mod5.Desc, SingleElement.Mod5.M, ref SingleElement.Mod5.Compressed );
								
								if ( Return != 0 )
									return Return;
							}
							
							CurrentSize = (int) SingleElement.Mod5.Compressed.Length;
							break;
							
						case 0x50:	// Diff1
							CurrentSize = ( SingleElement.Diff1.BlockList.Count * 4 + 64 );
							break;
							
						case 0x51:	// Diff2
							CurrentSize = ( SingleElement.Diff2.BlockList.Count * 4 + 64 );
							break;
							
						case 0x52:	// Diff3
							CurrentSize = ( SingleElement.Diff3.BlockList.Count * 4 + 64 );
							break;
							
						case 0x53:	// Diff4
							CurrentSize = ( SingleElement.Diff4.BlockList.Count * 4 + 64 );
							break;
							
						case 0x54:	// Diff5
							CurrentSize = ( SingleElement.Diff5.BlockList.Count * 4 + 64 );
							break;
					}
					
					// Update total size
					TotalElementsNumber = TotalElementsNumber + CurrentSize;
					SingleElement.ElementSize = new byte[3];
					// Unlike the software variant, each size is written straight from CurrentSize
					// rather than as end minus start. Both give the same value for the listed Ids.
					ConvertFunction.WriteINT24 ( (uint) CurrentSize, SingleElement.ElementSize, 0 );
				
					// Copy element
					DataPage[i].Elements[j] = SingleElement;
				}	
				
				// Total page size
				CurrentSize = (int) ( StoredElementsOffset + TotalElementsNumber );
				SingleIndex.PageSize = CurrentSize;
				
				// Update data page offset
				TotalDataNumber = 32 + ( 32 * DataPage.Count );
				SingleIndex.PageStart = TotalDataNumber + TotalIndexNumber;
				
				// Update data page index
				Indexes[i] = SingleIndex;

				// New Data Number
				DataPage[i] = SingleDataPage;
				// The same total as PageSize, added so the next page starts right after this one.
				TotalIndexNumber = TotalIndexNumber + (int) ( StoredElementsOffset + TotalElementsNumber );	
			}	
			
			return Return;
		}
		
		/// <summary>
		/// Sums only the page sizes. The header and index table are excluded, so buffers sized from
		/// this hold the data area alone.
		/// </summary>
		public int GetDataPageTotalSize ( List<Index> Indexes )
		{
			int DataSize = 0;
			
			Indexes.ForEach ( x => { DataSize += x.PageSize; } );
			
			return DataSize;
		}
		
		/// <summary>
		/// Serializes the pages into one data-area buffer, with each page at the running total of
		/// earlier PageSize values. Page bytes 0–1 hold 0x55 0xAA, byte 2 the element count, and
		/// bytes 3–7 stay 0xFF. Descriptor j sits at 8 + 8j with Id at +0, start at +2 and size at
		/// +5, while +1 stays 0xFF. The Calculate method must have run first, because ElementStart,
		/// ElementSize and Compressed are read here.
		/// </summary>
		public byte[] PageToBufferSoftware ( List<MiniIndex> DataPage, List<Index> Indexes )
		{
			int PageStart;
			int DataSize;
			
			PageStart = 0;
			DataSize = GetDataPageTotalSize ( Indexes );
			// Clear
			byte[] DataBuffer = Enumerable.ToArray ( Enumerable.Repeat ( (byte) 0xFF, DataSize ) );
			
			for ( int i = 0; i < DataPage.Count; i++ )
			{
				int StartElement = 0;
				
				// Page ID
				DataBuffer[PageStart] = 0x55;
				DataBuffer[PageStart+1] = 0xAA;
				
				// Number of element
				DataBuffer[PageStart+2] = DataPage[i].ElementNumber;
			
				for ( int j = 0; j < DataPage[i].Elements.Count; StartElement = StartElement + 8, j++ )
				{					
					int Section;
				
					DataBuffer[PageStart + 8 + StartElement] = DataPage[i].Elements[j].Id;
					Array.Copy ( DataPage[i].Elements[j].ElementStart, 0, DataBuffer, PageStart + 8 + 2 + StartElement, 3 );
					Array.Copy ( DataPage[i].Elements[j].ElementSize, 0, DataBuffer, PageStart + 8 + 5 + StartElement, 3 );
					
					// Converts the element's page-relative start into an absolute position in
					// DataBuffer. For example, page offset 200 plus start 24 gives 224.
					Section = (int) ConvertFunction.ReadINT24 ( DataPage[i].Elements[j].ElementStart, 0) + PageStart;
					
					switch ( DataPage[i].Elements[j].Id )
					{						
						case 0x01:	// Ori
							OriToBuffer ( DataPage[i].Elements[j].Ori, Section, DataBuffer );
							break;
						
						case 0x30:	// Mod1
							ModToBuffer ( DataPage[i].Elements[j].Mod1, Section, DataBuffer );							
							break;
							
						case 0x31:	// Mod2
							ModToBuffer ( DataPage[i].Elements[j].Mod2, Section, DataBuffer );							
							break;
							
						case 0x32:	// Mod3
							ModToBuffer ( DataPage[i].Elements[j].Mod3, Section, DataBuffer );							
							break;
							
						case 0x33:	// Mod4
							ModToBuffer ( DataPage[i].Elements[j].Mod4, Section, DataBuffer );							
							break;
							
						case 0x34:	// Mod5
							ModToBuffer ( DataPage[i].Elements[j].Mod5, Section, DataBuffer );							
							break;
							
						case 0x50:	// Diff1
							DIFFToBuffer ( DataPage[i].Elements[j].Diff1, Section, DataBuffer );
							break;
							
						case 0x51:	// Diff2
							DIFFToBuffer ( DataPage[i].Elements[j].Diff2, Section, DataBuffer );
							break;
							
						case 0x52:	// Diff3
							DIFFToBuffer ( DataPage[i].Elements[j].Diff3, Section, DataBuffer );
							break;
							
						case 0x53:	// Diff4
							DIFFToBuffer ( DataPage[i].Elements[j].Diff4, Section, DataBuffer );
							break;
							
						case 0x54:	// Diff5
							DIFFToBuffer ( DataPage[i].Elements[j].Diff5, Section, DataBuffer );
							break;
					}
					
				}

				// Placement follows the running sum of sizes rather than Indexes[i].PageStart. The
				// two agree because PageStart minus the header and index area equals this same
				// sum.
				PageStart = PageStart + Indexes[i].PageSize;
			}
			
			return DataBuffer;
		}
		

		
		/// <summary>
		/// Device counterpart of PageToBufferSoftware. It skips element 0 under the same Rule
		/// byte-5 test that CalculateDeviceDataPageIndex used, so both methods must see the same
		/// rules.
		/// </summary>
		public byte[] PageToBufferDevice ( List<MiniIndex> DataPage, List<Index> Indexes )
		{
			int PageStart;
			int DataSize;
			
			PageStart = 0;
			DataSize = GetDataPageTotalSize ( Indexes );
			// Clear
			byte[] DataBuffer = Enumerable.ToArray ( Enumerable.Repeat ( (byte) 0xFF, DataSize ) );
			byte[] Temp = new byte[32];
			int Starter;
			
			for ( int i = 0; i < DataPage.Count; i++ )
			{
				int StartElement = 0;
				
				// Normal field -> Ori PUTTOORIG, Backup field -> Mod1
				Array.Copy ( DataPage[i].Elements[0].Ori.Rule, 0, Temp, 0, 32 );
				
				if ( Temp[5]!=0 )
				{
					// Normal Ori
					Starter = 0;
				}
				else
				{
					// Normal Backup
					Starter = 1;
				}
				
				// Page ID
				DataBuffer[PageStart] = 0x55;
				DataBuffer[PageStart+1] = 0xAA;
				
				// Number of element
				DataBuffer[PageStart+2] = DataPage[i].ElementNumber;
			
				// StartElement begins at 0 even when j begins at 1, so the first included element
				// still takes descriptor slot 0 at page offset 8.
				for ( int j = Starter; j < DataPage[i].Elements.Count; StartElement = StartElement + 8, j++ )
				{					
					int Section;
				
					DataBuffer[PageStart + 8 + StartElement] = DataPage[i].Elements[j].Id;
					Array.Copy ( DataPage[i].Elements[j].ElementStart, 0, DataBuffer, PageStart + 8 + 2 + StartElement, 3 );
					Array.Copy ( DataPage[i].Elements[j].ElementSize, 0, DataBuffer, PageStart + 8 + 5 + StartElement, 3 );
					
					Section = (int) ConvertFunction.ReadINT24 ( DataPage[i].Elements[j].ElementStart, 0) + PageStart;
					
					switch ( DataPage[i].Elements[j].Id )
					{						
						case 0x01:	// Ori
							OriToBuffer ( DataPage[i].Elements[j].Ori, Section, DataBuffer );
							break;
						
						case 0x30:	// Mod1
							ModToBuffer ( DataPage[i].Elements[j].Mod1, Section, DataBuffer );							
							break;
							
						case 0x31:	// Mod2
							ModToBuffer ( DataPage[i].Elements[j].Mod2, Section, DataBuffer );							
							break;
							
						case 0x32:	// Mod3
							ModToBuffer ( DataPage[i].Elements[j].Mod3, Section, DataBuffer );							
							break;
							
						case 0x33:	// Mod4
							ModToBuffer ( DataPage[i].Elements[j].Mod4, Section, DataBuffer );							
							break;
							
						case 0x34:	// Mod5
							ModToBuffer ( DataPage[i].Elements[j].Mod5, Section, DataBuffer );							
							break;
							
						case 0x50:	// Diff1
							DIFFToBuffer ( DataPage[i].Elements[j].Diff1, Section, DataBuffer );
							break;
							
						case 0x51:	// Diff2
							DIFFToBuffer ( DataPage[i].Elements[j].Diff2, Section, DataBuffer );
							break;
							
						case 0x52:	// Diff3
							DIFFToBuffer ( DataPage[i].Elements[j].Diff3, Section, DataBuffer );
							break;
							
						case 0x53:	// Diff4
							DIFFToBuffer ( DataPage[i].Elements[j].Diff4, Section, DataBuffer );
							break;
							
						case 0x54:	// Diff5
							DIFFToBuffer ( DataPage[i].Elements[j].Diff5, Section, DataBuffer );
							break;
					}
					
				}

				PageStart += Indexes[i].PageSize;
			}
			
			return DataBuffer;
			
		}
		
		/// <summary>
		/// Concatenates the 68-byte rule of each page's first element, in page order. The buffer is
		/// sized from Indexes, so DataPage must not have more pages than Indexes, and every Rule
		/// must hold at least 68 bytes. BufferToRule reads this block back from the end of an
		/// image.
		/// </summary>
		public byte[] RuleToBuffer ( List<MiniIndex> DataPage, List<Index> Indexes )
		{
			int Count = Indexes.Count;
			byte[] RuleSection = new byte[68 * Count];
			int Offset = 0;
			
			DataPage.ForEach (  x => 
			                  { 
                                        Array.Copy ( x.Elements[0].Ori.Rule, 0, RuleSection, Offset, 68 ); 
                                        Offset += 68;
                                  } );
            
            return RuleSection;
		}
		
		#endregion
		
		#region Internal
		
		void OriToBuffer ( Ori Ori, int Start, byte[] Destination )
		{
			// ToArray returns the whole stream regardless of its position, so the full compressed
			// block is copied to its absolute offset in Destination.
			Array.Copy ( Ori.Compressed.ToArray (), 0, Destination, Start, Ori.Compressed.Length );
		}
		
		void ModToBuffer ( Mod Mod, int Start, byte[] Destination )
		{
			Array.Copy ( Mod.Compressed.ToArray (), 0, Destination, Start, Mod.Compressed.Length );
		}
		
		/// <summary>
		/// Diff payload layout, relative to Start: 0–2 CRC32Start, 3–5 CRC32Size, 6–9 CRC32Value,
		/// 16–47 description, 48–51 NumberOfBlocks, then 4 bytes per block from 64 (3-byte address,
		/// 1-byte value). Bytes 10–15 and 52–63 keep whatever the buffer held, which is 0xFF from
		/// the page writers. Example: block 2 occupies Start+72 to Start+75.
		/// </summary>
		void DIFFToBuffer ( Diff Diff, int Start, byte[] Destination )
		{
			int i;
			uint CurrentOffset;
			
			Array.Copy ( DescToBuffer ( Diff.Data.Desc ), 0, Destination, Start + 16, 32 );
			ConvertFunction.WriteINT24 ( Diff.Data.CRC32Start, Destination, (uint) Start );
			ConvertFunction.WriteINT24 ( Diff.Data.CRC32Size, Destination, (uint) Start + 3 );
			// The 32-bit values pass through ReverseUInt32 before BitConverter, and BufferToDIFF
			// applies the same reversal when reading them back.
			Array.Copy ( BitConverter.GetBytes ( ConvertFunction.ReverseUInt32 ( Diff.Data.CRC32Value ) ), 0, Destination, Start + 6, 4 );
			Array.Copy ( BitConverter.GetBytes ( ConvertFunction.ReverseUInt32 ( Diff.Data.NumberOfBlocks ) ), 0, Destination, Start + 48, 4 );  
			
			for ( i = 0; i<Diff.BlockList.Count; i++ )
			{
				CurrentOffset = (uint) (64 + i * 4);
				ConvertFunction.WriteINT24 ( Diff.BlockList[i].Address, Destination, (uint) Start + CurrentOffset );
				Destination[Start + CurrentOffset +3] = Diff.BlockList[i].Value;
			}
		}
		
		/// <summary>
		/// Description layout: byte 0 type, byte 1 length, ASCII text from byte 2, and the
		/// remainder 0xFF. Encoding.ASCII turns non-ASCII characters into '?'. The text must fit in
		/// 30 bytes or Array.Copy throws, which StringToDesc's 20-character limit ensures.
		/// </summary>
		public byte[] DescToBuffer ( Description Desc )
		{
			byte[] Buffer = Enumerable.ToArray ( Enumerable.Repeat ( (byte) 0xFF, 32 ) );
			
			Buffer[0] = Desc.Type;
			Buffer[1] = Desc.Length;
			byte[] TempArray = Encoding.ASCII.GetBytes ( Desc.Descr );
			Array.Copy ( TempArray, 0, Buffer, 2, TempArray.Length );
			
			return Buffer;
		}
		
		#endregion
		
		#region From Buffer to Structure
		
		/// <summary>
		/// Fills Header from the first 32 bytes and validates it. It returns -2 unless both version
		/// bytes are zero, and -1 if OwnerId differs from "P" plus the master code in uppercase
		/// hex; the string "P0000" skips that owner test. Example: MasterCode {0x12, 0xAB} only
		/// accepts "P12AB". Header fields are filled in even when an error is returned.
		/// </summary>
		public int BufferToHeader ( byte[] Data, ref Header Header, string OwnerId )
		{
			string CompareString = "0000";
			
			Header.Crypt = new byte[10];
			Header.Version = new byte[2];
			Header.MasterCode = new byte[2];
			
			Array.Copy ( Data, 0, Header.Crypt, 0, 10 );
			Array.Copy ( Data, 10, Header.Version, 0, 2 );
			Header.Indexnumber = Data[17];
			Array.Copy ( Data, 18, Header.MasterCode, 0, 2 );
			
			if ( ! CompareString.Equals ( string.Format ( "{0:X2}{1:X2}", Header.Version[0], Header.Version[1] ) ) )
				return -2;
			
			if ( OwnerId != "P0000" )
			{
				if ( ! OwnerId.Equals ( string.Format ( "P{0:X2}{1:X2}", Header.MasterCode[0], Header.MasterCode[1] ) ) )
					return -1;
			}
			
			return 0;
		}
		
		/// <summary>
		/// Reads Header.Indexnumber records of 32 bytes each, starting right after the header, and
		/// appends them to Indexes without clearing the list first. BufferToHeader must run first
		/// so the count is set.
		/// </summary>
		public void BufferToIndex ( byte[] Data, ref Header Header, ref List<Index> Indexes )
		{
			int i;
			int Start;
			
			Start = 32;	// Sizeof Header
			
			for ( i = 0; i < Header.Indexnumber; i++ )
			{
				Index TempDatabaseIndex;
				
				TempDatabaseIndex = new Index ();
				
				TempDatabaseIndex.MD5 = new byte[16];
				Array.Copy ( Data, Start, TempDatabaseIndex.MD5, 0, 16 );
				TempDatabaseIndex.PageSize = (int) ConvertFunction.ReadINT24 ( Data, (uint) ( Start + 19 ) );
				TempDatabaseIndex.PageStart = (int) ConvertFunction.ReadINT24 ( Data, (uint) ( Start + 16 ) );
				
				Indexes.Add ( TempDatabaseIndex );
				Start = Start + 32;
			}
			
		}
		
		/// <summary>
		/// For each index it copies PageSize bytes for the page and decodes the element descriptors
		/// into a new MiniIndex, appended to DataPage. Element starts are relative to PageBuffer.
		/// If no copy takes place, PageBuffer stays zero-filled and the page is added with no
		/// elements.
		/// </summary>
		public void BufferToPage ( byte[] Data, ref List<Index> Indexes, ref List<MiniIndex> DataPage )
		{
			for ( int i = 0; i < Indexes.Count; i++ )
			{
				int Start = Indexes[i].PageStart;
				int CurrentSize = Indexes[i].PageSize;
				byte[] PageMD5 = new byte[16];	// 16 byte - MD5 hash
				byte[] PageBuffer = new byte[CurrentSize];
				
				// Check hash and page header
				// Standard WEB alignment 16 Mbyte... first check
				do
				{	
					if ( Data[Start] != 0x55 && Data[Start+1] != 0xAA )
						// Search next alignment
						Start =  Start + MaxSoftwareSize;
					else
					{
						Array.Copy ( Data, Start, PageBuffer, 0, CurrentSize );
						HashMd5.Calculate ( PageBuffer, ref PageMD5 );
						if ( ! Indexes.Any ( x => x.MD5.SequenceEqual ( PageMD5 ) ) )
							break;
						else
							// Search next alignment
							Start =  Start + MaxSoftwareSize;
					}
				}
				while ( Start < Data.Length );
				
				// Add Minindex
				MiniIndex TempMiniIndex = new MiniIndex ();
				
				TempMiniIndex.Elements = new List<Element> ();
				// Byte 2 of the page is the element count, and descriptors follow at offset 8, 8
				// bytes apiece.
				TempMiniIndex.ElementNumber = PageBuffer[2];
				
				// Add element
				int CurrentOffset = 8;
				
				for ( int j = 0; j < TempMiniIndex.ElementNumber; j++ )
				{
					int CurrentStart;
					int CurrentSize2;
					
					Element TempElement;
					
					TempElement = new Element ();
					TempElement.Id = PageBuffer[CurrentOffset];
					TempElement.ElementSize = new byte[3];
					TempElement.ElementStart = new byte[3];
					Array.Copy ( PageBuffer, (CurrentOffset+5), TempElement.ElementSize, 0, 3);
					Array.Copy ( PageBuffer, (CurrentOffset+2), TempElement.ElementStart, 0, 3);
					
					CurrentStart = (int) ConvertFunction.ReadINT24 ( TempElement.ElementStart, 0 );
					CurrentSize2 = (int) ConvertFunction.ReadINT24 ( TempElement.ElementSize, 0 );

					// Older Ids are accepted and renumbered to the current ones (0x06→0x30,
					// 0x07→0x31, 0x20–0x22→0x32–0x34, 0x40–0x44→0x50–0x54), so every writer only
					// meets the current Ids. An unknown Id keeps only its Id, start and size.
					switch ( TempElement.Id )
					{
						case 0x01:	// Ori
							BufferToOri ( PageBuffer, CurrentStart, CurrentSize2, ref TempElement.Ori );
							break;
							
						case 0x06:	// Mod0
						case 0x30:	// Mod1
							BufferToMod ( PageBuffer, CurrentStart, CurrentSize2, ref TempElement.Mod1 );
							TempElement.Id = 0x30;
							break;
							
						case 0x07:	// Mod2
						case 0x31:			
							BufferToMod ( PageBuffer, CurrentStart, CurrentSize2, ref TempElement.Mod2 );
							TempElement.Id = 0x31;
							break;
							
						case 0x32:	// Mod3
						case 0x20:
							BufferToMod ( PageBuffer, CurrentStart, CurrentSize2, ref TempElement.Mod3 );
							TempElement.Id = 0x32;
							break;
							
						case 0x33:	// Mod4
						case 0x21:
							BufferToMod ( PageBuffer, CurrentStart, CurrentSize2, ref TempElement.Mod4 );
							TempElement.Id = 0x33;
							break;
							
						case 0x34:	// Mod5
						case 0x22:
							BufferToMod ( PageBuffer, CurrentStart, CurrentSize2, ref TempElement.Mod5 );
							TempElement.Id = 0x34;
							break;
							
						case 0x40:	// Diff1
						case 0x50:
							BufferToDIFF ( PageBuffer, (uint) CurrentStart, (uint) CurrentSize2, ref TempElement.Diff1 );
							TempElement.Id = 0x50;
							break;
							
						case 0x41:	// Diff2
						case 0x51:
							BufferToDIFF ( PageBuffer, (uint) CurrentStart, (uint) CurrentSize2, ref TempElement.Diff2 );
							TempElement.Id = 0x51;
							break;
							
						case 0x42:	// Diff3
						case 0x52:
							BufferToDIFF ( PageBuffer, (uint) CurrentStart, (uint) CurrentSize2, ref TempElement.Diff3 );
							TempElement.Id = 0x52;
							break;
							
						case 0x43:	// Diff4
						case 0x53:
							BufferToDIFF ( PageBuffer, (uint) CurrentStart, (uint) CurrentSize2, ref TempElement.Diff4 );
							TempElement.Id = 0x53;
							break;
							
						case 0x44:	// Diff5
						case 0x54:
							BufferToDIFF ( PageBuffer, (uint) CurrentStart, (uint) CurrentSize2, ref TempElement.Diff5 );
							TempElement.Id = 0x54;
							break;
					}

					TempMiniIndex.Elements.Add ( TempElement );
					CurrentOffset += 8;
				}
				
				DataPage.Add ( TempMiniIndex );
			}
		}
				
				

		/// <summary>
		/// Extracts the element's compressed bytes and splits the inflated result into the
		/// description and M.
		/// </summary>
		void BufferToOri ( byte[] Source, int Start, int Size, ref Ori Ori )
		{
			byte[] TempData = new byte[Size];
			Array.Copy ( Source, Start, TempData, 0, Size );
			DecompressFileAndDesc ( new MemoryStream ( TempData ), ref Ori.M, ref Ori.Desc );
			Ori.Present = true;
		}
		
		void BufferToMod ( byte[] Source, int Start, int Size, ref Mod Mod )
		{
			byte[] TempData = new byte[Size];
			Array.Copy ( Source, Start, TempData, 0, Size ); 
			DecompressFileAndDesc ( new MemoryStream ( TempData ), ref Mod.M, ref Mod.Desc );	
			Mod.Present = true;
		}
		
		/// <summary>
		/// Inverse of DIFFToBuffer. The block count comes from the stored NumberOfBlocks field, and
		/// each block is read from Offset + 64 + 4i.
		/// </summary>
		public void BufferToDIFF ( byte[] SrcBuffer, uint Offset, uint Size, ref Diff Diff )
		{
			DiffBlock Blocks;
			
			Diff.Data.CRC32Start = ConvertFunction.ReadINT24 ( SrcBuffer, Offset );
			Diff.Data.CRC32Size = ConvertFunction.ReadINT24 ( SrcBuffer, Offset + 3 );
			Diff.Data.CRC32Value = ConvertFunction.ReverseUInt32 ( BitConverter.ToUInt32 ( SrcBuffer, (int) Offset + 6 ) );
			BufferToDesc ( SrcBuffer, Offset + 16, ref Diff.Data.Desc );
			Diff.Data.NumberOfBlocks = ConvertFunction.ReverseUInt32 ( BitConverter.ToUInt32 ( SrcBuffer, (int) Offset + 48 ) );
			
			Diff.BlockList = new List<DiffBlock>();
			
			for ( int i = 0; i < Diff.Data.NumberOfBlocks; i++ )
			{
				uint CurrentOffset = Offset + 64 + ( (uint) i * 4 );
				
				Blocks = new DiffBlock ();
				Blocks.Address = ConvertFunction.ReadINT24 ( SrcBuffer, CurrentOffset );
				Blocks.Value = SrcBuffer[CurrentOffset+3];
				
				Diff.BlockList.Add ( Blocks );
			}
			
			Diff.Present = true;
		}
		
		/// <summary>
		/// Type 0x01 renders the bytes as hex, so {0x0A, 0xBC} becomes "0ABC". Type 0x02 first
		/// forces an even length and swaps adjacent byte pairs. Otherwise, text of up to 32 bytes
		/// that is all 7-bit becomes an ASCII string, and anything else becomes "*****". A zero
		/// length yields an empty string. Desc.Length itself may be decremented for type 0x02.
		/// </summary>
		void BufferToDesc ( byte[] SrcBuffer, uint Offset, ref Description Desc )
		{
			Desc.Type = SrcBuffer[Offset];
			Desc.Length = SrcBuffer[Offset+1];
			Desc.Descr = "";
			
			if ( Desc.Length == 0 )
				return;
			
			byte[] TempString = new byte[ (int) Desc.Length ];
			
			Array.Copy ( SrcBuffer, (Offset+2), TempString, 0, Desc.Length );
			
			if ( Desc.Type == 0x01 )
			{
				Desc.Descr = BitConverter.ToString ( TempString ).Replace("-", "");
				return;
			}
			
            if ( Desc.Type == 0x02 )
			{
				// Endian
				if ( Desc.Length % 2 == 1 )
					--Desc.Length;
				
				for ( int i = 0; i < Desc.Length - 2; i = i + 2 )
					Array.Reverse( TempString, i, 2 );
			}
			
			if ( Desc.Length <= 32 )
			{
				// ASCII
				if ( Array.TrueForAll ( TempString, c => ( ( c & 0x80 ) == 0 ) ) )
				{
					Desc.Descr = Encoding.ASCII.GetString ( TempString );
					return;
				}
			}
			
			Desc.Descr = "*****";
		}
		
		/// <summary>
		/// Rules sit at the very end of Source, 68 bytes per page, in page order. Example: a
		/// 1000-byte Source with 2 pages starts them at 864, so page 0 reads 864–931 and page 1
		/// reads 932–999. Every page must have an element at index 0.
		/// </summary>
		public void BufferToRule ( byte[] Source, ref List<MiniIndex> DataPage )
		{
			int Offset = 0;
			int Count = DataPage.Count;
			int RuleStart = Source.Length - 68 * Count; 
			
			DataPage.ForEach (  x => 
			                  { 
                                    Element TempElement = x.Elements[0];
                                    TempElement.Ori.Rule = new byte[68];
                                    Array.Copy ( Source, ( RuleStart + Offset ), TempElement.Ori.Rule, 0, 68 );
                                    // The element is stored back so that the new Rule array stays
                                    // in the list.
                                    x.Elements[0] = TempElement; 
                                    Offset += 68;
                                  } );
		}
		
		#endregion
				
		#region Diff Engine
		
		/// <summary>
		/// Compares ORI.M and MOD.M byte by byte inside each area [Start, Start+Size) and records
		/// the address and new value of every byte that differs. The CRC span runs from the first
		/// recorded address to the last, in the order the areas are given. Example: differences at
		/// 0x100 and 0x10F give CRC32Start 0x100 and CRC32Size 16. With no differing byte,
		/// DiffTempArea[0] throws ArgumentOutOfRangeException. Both streams must cover every area.
		/// </summary>
		public void CreateDiff ( DiffArea[] DiffArea, Ori ORI, ref Mod MOD, ref Diff DIFF )
		{
			List<DiffBlock> DiffTempArea = new List<DiffBlock>();
			byte[] TempOri = ORI.M.ToArray ();
			byte[] TempMod = MOD.M.ToArray ();
			
			foreach ( DiffArea TempArea in DiffArea )
			{
				for ( int i = TempArea.Start; i < ( TempArea.Start + TempArea.Size ); i++ )
				{
					if ( TempOri[i] != TempMod[i] )
					{
						DiffBlock SingleDiff;
						
						SingleDiff = new DiffBlock ();
						SingleDiff.Address = (uint) i;
						SingleDiff.Value = TempMod [i];
						DiffTempArea.Add ( SingleDiff );
					}
				}
			}			
			
			DIFF.BlockList = DiffTempArea;
			
			// CRC
			DIFF.Data.CRC32Start = DiffTempArea[0].Address;
			DIFF.Data.CRC32Size = DiffTempArea[DiffTempArea.Count-1].Address - DiffTempArea[0].Address + 1;
			byte[] Carray = new byte[(int)DIFF.Data.CRC32Size];
			Array.Copy(TempMod, (int)DIFF.Data.CRC32Start , Carray, 0, (int)DIFF.Data.CRC32Size );
			// The CRC is taken over the modified bytes of the span, unchanged bytes inside it
			// included.
			DIFF.Data.CRC32Value = new CRCCOMPUTE.CRC32().Calculate(Carray);
			DIFF.Data.NumberOfBlocks = (uint) DIFF.BlockList.Count; 
			
			// Dimensional compare
			if ( DIFF.BlockList.Count * 4 < TempOri.Length )
				DIFF.Present = true;
			else
				DIFF.Present = false;
		}
		
		/// <summary>
		/// Copies the original bytes, overwrites each block's address with its value, and gives MOD
		/// the result along with the diff's description. Any block address beyond the original
		/// length throws.
		/// </summary>
		public void ApplyDiff ( Ori ORI, ref Mod MOD, ref Diff DIFF )
		{			
			byte[] Temp = ORI.M.ToArray ();
			
			foreach ( DiffBlock Block in DIFF.BlockList )
				Temp[Block.Address] = Block.Value;
				
			MOD.M = new MemoryStream ( Temp );			
			MOD.Desc = DIFF.Data.Desc;			
			MOD.Present = true;
		}
		
		#endregion
		
		#region Other
		
		/// <summary>
		/// Parses the rule into OriRule, turns each zone's 3-byte start and end into a start plus
		/// size, and passes those areas to MD5Comp.Calculate. It returns whatever that call stores
		/// in Normalized2. Example: start 0x000100 and end 0x000200 give Size 256.
		/// </summary>
		public byte[] OriginalMD5 ( byte[] Original, byte[] BufferRule )
		{
			MD5Comp OriMd5 = new MD5Comp ();
			MD5Area[] Areas;
			byte[] Normalized2 = null;
			
			RuleToStruct ( BufferRule );
			
			int j = 0;
			// Zone comes from rule byte 1, but StartEndAreas holds only 24 bytes, so at most four
			// 6-byte zones can be read.
			Areas = new MD5Area[OriRule.Zone];
			
			for ( int i = 0; i < OriRule.Zone; i++ )
			{
				byte[] Start = new byte[3];
				byte[] End = new byte[3];
				 
				Array.Copy ( OriRule.StartEndAreas, j, Start, 0, 3 );
				Array.Copy ( OriRule.StartEndAreas, j+3, End, 0, 3 );
				Areas[i].Start = (int) ConvertFunction.ReadINT24 ( Start, 0);
				Areas[i].Size = (int) ( ConvertFunction.ReadINT24 ( End, 0) - ConvertFunction.ReadINT24 ( Start, 0) );
				
				j = j + 6;
			}
			
			OriMd5.Calculate ( Original, Areas, ref Normalized2 );
			
			return Normalized2;
		}
		
		/// <summary>
		/// Rule layout: byte 0 Md5Mode, 1 Zone, 3–5 OriginalSize, 6 Md5Predefined, 8–31 start/end
		/// pairs. Bytes 2 and 7 are not read.
		/// </summary>
		void RuleToStruct ( byte[] BufferRule )
		{
			OriRule = new Rule ();
			OriRule.Md5Mode = BufferRule[0];
			OriRule.Zone = BufferRule[1];
			OriRule.OriginalSize = new byte[3];
			Array.Copy ( BufferRule, 3, OriRule.OriginalSize, 0, 3 );
			OriRule.Md5Predefined = BufferRule[6];
			OriRule.StartEndAreas = new byte[24];
			Array.Copy ( BufferRule, 8, OriRule.StartEndAreas, 0, 24 );			
		}
		
		/// <summary>
		/// Byte 35 holds the area count, and start/end pairs of 3 bytes each begin at byte 40. Four
		/// pairs fill bytes 40–63, right below the formula integer that ChecksumFormula reads at
		/// 64. Size is end minus start, so the end address is exclusive in CreateDiff.
		/// </summary>
		public DiffArea[] RuleToDiff ( byte[] BufferRule )
		{
			DiffArea[] Areas = new DiffArea[(int)BufferRule[35]];
			int i = 40;
			
			for ( int j = 0; j < Areas.Length; j++ )
			{
				byte[] Start = new byte[3];
				byte[] End = new byte[3];
				 
				Array.Copy ( BufferRule, i, Start, 0, 3 );
				Array.Copy ( BufferRule, i+3, End, 0, 3 );
				Areas[j].Start = (int) ConvertFunction.ReadINT24 ( Start, 0);
				Areas[j].Size = (int) ( ConvertFunction.ReadINT24 ( End, 0) - ConvertFunction.ReadINT24 ( Start, 0) );
				
				i = i + 6;
			}

			return Areas;
		}
		
		#endregion
		
		#region Compression
	
		// Return result of compression
		public int CompressFileAndDesc ( Description Desc, MemoryStream Input, ref MemoryStream Output )
		{
			// The description always takes the first 32 bytes, and DecompressFileAndDesc depends
			// on that fixed split.
			byte[] TotalBuffer = new byte[32+Input.ToArray().Length];
			 
			Array.Copy ( DescToBuffer ( Desc ), 0, TotalBuffer, 0, 32 ); 
			Array.Copy ( Input.ToArray (), 0, TotalBuffer, 32, Input.ToArray().Length );
					
			return Compress ( TotalBuffer, ref Output );
		}
		
		/// <summary>
		/// On success, Output and Desc are replaced with the parts after and before byte 32 of the
		/// inflated data. On failure, both keep their previous values and the error code is
		/// returned.
		/// </summary>
		public int DecompressFileAndDesc ( MemoryStream Input, ref MemoryStream Output, ref Description Desc )
		{
			MemoryStream TempMemory = new MemoryStream ();
			
			int Result = Decompress ( Input, ref TempMemory );
			
			if ( Result == 0 )
			{
				byte[] DescBuffer = new byte[32];
				byte[] FileBuffer = new byte[TempMemory.Length-32];
				
				Array.Copy ( TempMemory.ToArray (), 0, DescBuffer, 0, 32 );
				Array.Copy ( TempMemory.ToArray (), 32, FileBuffer, 0, FileBuffer.Length );
				
				Output = new MemoryStream ( FileBuffer );
				BufferToDesc ( DescBuffer, 0, ref Desc );
			}
			
			return Result;
		}
		
		/// <summary>
		/// Descriptions longer than 20 characters are cut to 20. Type 0x00 sends them down
		/// BufferToDesc's plain ASCII path when read back, and Length counts characters, not
		/// encoded bytes.
		/// </summary>
		public void StringToDesc ( string SrcString, ref Description Desc )
		{
			if ( SrcString.Length > 20 )
				SrcString = SrcString.Substring ( 0, 20 );
			
			Desc.Type = 0x00;
			Desc.Length = (byte) SrcString.Length;
			Desc.Descr = SrcString;
		}
		
		/// <summary>
		/// Output is an 8-byte header followed by a zlib stream. Header bytes 0–2 hold the
		/// uncompressed length, most significant first, bytes 3–6 the Ionic CRC-32 of the
		/// uncompressed data, and byte 7 is zero. Example: 300 input bytes give a length field of
		/// 00 01 2C. Returns 0 on success or -1 if zlib throws.
		/// </summary>
		public int Compress ( byte[] Data, ref MemoryStream Output )
		{
			int Return = 0;		
			byte[] HeaderBuffer = new byte[8];
			byte[] DataBuffer = Data;
			uint Crc;
			MemoryStream TempMem = new MemoryStream ( DataBuffer );
			MemoryStream CompressedData = new MemoryStream ();	
			
			HeaderBuffer[0] = (byte) ( TempMem.Length >> 16 );
			HeaderBuffer[1] = (byte) ( TempMem.Length >> 8 );
			HeaderBuffer[2] = (byte) ( TempMem.Length );
			
			// GetCrc32 reads from the stream's current position, and TempMem is freshly created at
			// position 0, so the whole input is covered.
			Crc = (uint) new Ionic.Crc.CRC32().GetCrc32 ( TempMem );
			HeaderBuffer[3] = (byte) ( Crc >> 24 );
			HeaderBuffer[4] = (byte) ( Crc >> 16 );
			HeaderBuffer[5] = (byte) ( Crc >> 8 );
			HeaderBuffer[6] = (byte) ( Crc );
			
			HeaderBuffer[7] = 0x00;

			try
			{
				ZlibStream	MyStream;
				// leaveOpen is true so CompressedData remains readable after Close, and Close is
				// what flushes the final deflate block before ToArray.
				MyStream = new ZlibStream ( CompressedData, CompressionMode.Compress, CompressionLevel.Default, true );
				
				MyStream.Write ( DataBuffer, 0, DataBuffer.Length );
				MyStream.Close ();
			}
			catch ( Exception HighLevelError )
			{
				string ReturnError = HighLevelError.Message;
				TempMem.Dispose ();
				CompressedData.Dispose ();
				return -1;
			}
			
			byte[] CompressB = CompressedData.ToArray ();
			byte[] Buffer = new byte[HeaderBuffer.Length + CompressB.Length];
			
			Array.Copy ( HeaderBuffer, 0, Buffer, 0, HeaderBuffer.Length );
			Array.Copy ( CompressB, 0, Buffer, HeaderBuffer.Length, CompressB.Length );
			
			Output = new MemoryStream ( Buffer );
			
			return Return;
		}
		
		/// <summary>
		/// Splits off the 8-byte header Compress wrote and inflates the rest. Writing into a
		/// decompress-mode ZlibStream sends the inflated bytes to the wrapped stream, so
		/// CompressedData ends up holding the decompressed data, which becomes Output. Returns 0 on
		/// success or -2 on a CRC mismatch or a zlib exception.
		/// </summary>
		public int Decompress ( MemoryStream Input, ref MemoryStream Output )
		{
			int Return = 0;
			ushort CrcResult;
			Ionic.Crc.CRC32 Crc = new Ionic.Crc.CRC32 ();
			byte[] HeaderBuffer = new byte[8];
			byte[] InputBuffer = Input.ToArray ();
			byte[] DecompressBuffer = new byte[InputBuffer.Length-HeaderBuffer.Length];
			Array.Copy ( InputBuffer, 0, HeaderBuffer, 0, HeaderBuffer.Length );
			Array.Copy ( InputBuffer, HeaderBuffer.Length, DecompressBuffer, 0, DecompressBuffer.Length );
			MemoryStream DecompressedData = new MemoryStream ( DecompressBuffer );
			MemoryStream CompressedData = new MemoryStream ();
			
			// Rebuilds the 24-bit length from header bytes 0–2, most significant first, mirroring
			// Compress.
			int UncompressedSize = ( ( ( HeaderBuffer[0] << 8 ) | HeaderBuffer[1] ) << 8 ) | HeaderBuffer[2];
			
			CrcResult = HeaderBuffer[3];
			CrcResult <<= 8;
			CrcResult |= HeaderBuffer[4];
			CrcResult <<= 8;
			CrcResult |= HeaderBuffer[5];
			CrcResult <<= 8;
			CrcResult |= HeaderBuffer[6];
            
			try
			{
				ZlibStream	MyStream;
				MyStream = new ZlibStream ( CompressedData, CompressionMode.Decompress, CompressionLevel.Default, true );
				MyStream.Write ( DecompressBuffer, 0, DecompressBuffer.Length );
				Crc.SlurpBlock ( CompressedData.ToArray (), 0, CompressedData.ToArray ().Length );
				
				if ( (ushort ) Crc.Crc32Result != CrcResult )
				{
					return -2;
				}
				
				Crc.Reset ();
				
				Output = CompressedData;
				MyStream.Close ();
				return Return;
			}
			catch ( Exception HighLevelError )
			{
				string ReturnError = HighLevelError.Message;
				DecompressedData.Dispose ();
				CompressedData.Dispose ();
				return -2;
			}	
		}
		
		#endregion
		
		#region CheckSum Correction
		
		public int ChecksumCorrection ( int Formula, ref MemoryStream Mod, MemoryStream Ori, bool Modify )
		{
			// Points CKS at the DLL folder beside the executable before every calculation.
			Checksum.SetDLLPath ( Application.StartupPath + @"\DLL\" );
			
			byte[] OriBuffer = Ori.ToArray ();
			byte[] ModBuffer = Mod.ToArray ();
					
			// ModBuffer is passed as an array, so any changes the call makes to it are visible
			// here afterwards.
			int Result = Checksum.CalcolaChecksum ( Formula, ModBuffer, OriBuffer, OriBuffer.Length, Modify );

            // Mod is replaced only when the result is positive, so a zero or negative result
            // leaves the caller's stream as it was.
            if ( Result > 0 )
			{
				// Copy new value	
				Mod = new MemoryStream ( ModBuffer );
			}
					
			return Result;
		}
		
		public int ChecksumFormula ( byte[] BufferRule )
		{
			// Reads the last four bytes of the 68-byte rule (offsets 64–67) in the machine's byte
			// order through BitConverter.
			int Formula = BitConverter.ToInt32 ( BufferRule, 64 );

			return Formula;
		}
		
		#endregion
		
		#region Dll Function


        /// <summary>
        /// Matches only the exact three-character strings listed, so unpadded or differently
        /// formatted codes return false.
        /// </summary>
        public static bool UseDBRegDLLForThisProtocol(string Protocol)
        {
            bool ret = false;

            if (Protocol == "005" ||
                 Protocol == "006" ||
                 Protocol == "010" ||
                 Protocol == "011" ||
                 Protocol == "019" ||
                 Protocol == "021" ||
                 Protocol == "023" ||
                 Protocol == "038" ||
                 Protocol == "039" ||
                 Protocol == "046" ||
                 Protocol == "051" ||
                 Protocol == "055" ||
                 Protocol == "057" ||
                 Protocol == "059" ||
                 Protocol == "068" ||
                 Protocol == "069" ||
                 Protocol == "070" ||
                 Protocol == "073" ||
                 Protocol == "078" ||
                 Protocol == "081" ||
                 Protocol == "084" ||
                 Protocol == "086" ||
                 Protocol == "090" ||
                 Protocol == "093" ||
                 Protocol == "094" ||
                 Protocol == "095" ||
                 Protocol == "097" ||
                 Protocol == "098" ||
                 Protocol == "099" ||
                 Protocol == "100" ||
                 Protocol == "103" ||
                 Protocol == "104" ||
                 Protocol == "105" ||
                 Protocol == "107" ||
                 Protocol == "108" ||
                 Protocol == "109" ||
                 Protocol == "110" ||
                 Protocol == "111" ||
                 Protocol == "112" ||
                 Protocol == "113" ||
                 Protocol == "114" ||
                 Protocol == "115" ||
                 Protocol == "117" ||
                 Protocol == "121" ||
                 Protocol == "131" ||
                 Protocol == "134" ||
                 Protocol == "137" ||
                 Protocol == "138" ||
                 Protocol == "139" ||
                 Protocol == "140" ||
                 Protocol == "145" ||
                 Protocol == "146" ||
                 Protocol == "147" ||
                 Protocol == "148" ||
                 Protocol == "149" ||
                 Protocol == "151" ||
                 Protocol == "155" ||
                 Protocol == "164" ||
                 Protocol == "170" ||
                 Protocol == "173" ||
                 Protocol == "174" ||
                 Protocol == "179" ||
                 Protocol == "180" ||
                 Protocol == "185" ||
                 Protocol == "186" ||
                 Protocol == "187" ||
                 Protocol == "188" ||
                 Protocol == "191" ||
                 Protocol == "195" ||
                 Protocol == "196" ||
                 Protocol == "199" ||
                 Protocol == "201" ||
                 Protocol == "203" ||
                 Protocol == "206" ||
                 Protocol == "209" ||
                 Protocol == "217" ||
                 Protocol == "220" ||
                 Protocol == "221" ||
                 Protocol == "223" ||
                 Protocol == "224" ||
                 Protocol == "226" ||
                 Protocol == "229" ||
                 Protocol == "230" ||
                 Protocol == "231" ||
                 Protocol == "236")
            {
                ret = true;
            }

            return ret;
        }
		
		/// <summary>
		/// Public static wrappers over the private native entry points. The protocol here is an
		/// int, while UseDBRegDLLForThisProtocol takes a string.
		/// </summary>
		public static ulong DBDiffGetDbRecord ( int protocol, uint fileSize, byte[] result )
		{
			return GetDbRecord ( protocol, fileSize, result );
		}
		
		public static ulong DBDiffGetDbRecordFile ( int protocol, byte[] buffer, uint fileSize, byte[] result )
		{
			return GetDbRecord_File ( protocol, buffer, fileSize, result );
		}
		
		/// <summary>
		/// Passes the buffer and its size directly to Cript_File in the native library.
		/// </summary>
		public static void DBDiffCript_File ( byte[] buffer, uint fileSize )
		{
			Cript_File ( buffer, fileSize );
		}
		
		
		#endregion
		
		
		
	}
}
