#region Using directives

using System;
using System.IO;
using Ralratia.DatFileTools;
using Xunit;

#endregion

namespace Ralratia.DatFileDefragmenter.Tests
{
	public class DatFileTests
	{
		#region Test helpers

		// Writes a dat file in the layout described in DatFile.cs: ids from 10, each chunk after a gap
		// of free space, and the bytes of a subfile depending only on the subfile and the position in it
		internal static void WriteDat( string path, Int32 version, Int32 gap, params Int32[][] subfiles )
		{
			using( BinaryWriter writer = new BinaryWriter( File.Create( path ) ) )
			{
				writer.Write( 0x54414452 );
				writer.Write( version );
				writer.Write( subfiles.Length );
				// Placeholder directory offset, patched at offset 12 once the data length is
				// known.
				writer.Write( 0L );
				MemoryStream directory = new MemoryStream();
				BinaryWriter directoryWriter = new BinaryWriter( directory );
				for( Int32 i = 0; i < subfiles.Length; ++i )
				{
					directoryWriter.Write( 10 + i );
					directoryWriter.Write( subfiles[ i ].Length );
					Int32 position = 0;
					foreach( Int32 length in subfiles[ i ] )
					{
						writer.Write( new byte[ gap ] );
						// The offset recorded is after the gap, so the gap counts as free space.
						directoryWriter.Write( writer.BaseStream.Position );
						directoryWriter.Write( length );
						for( Int32 k = 0; k < length; ++k, ++position )
						{
							// The position runs on across chunks, so a split subfile has the same
							// bytes as one written in a single chunk; the cast wraps at 256.
							writer.Write( (byte)( i * 31 + position ) );
						}
					}
				}
				Int64 directoryOffset = writer.BaseStream.Position;
				writer.Write( directory.ToArray() );
				writer.BaseStream.Position = 12;
				writer.Write( directoryOffset );
			}
		}

		static DatFile Open( string path )
		{
			DatFileInitParams initParams = new DatFileInitParams();
			initParams.FileName = path;
			initParams.IsReadOnly = true;
			return DatFile.OpenExisting( initParams );
		}

		#endregion Test helpers

		#region Tests

		[Fact]
		public void OpenExisting_FileThatIsNotADatFile_Throws()
		{
			string path = Path.GetTempFileName();
			File.WriteAllText( path, "this is not a dat file at all" );

			InvalidDataException exception = Assert.Throws<InvalidDataException>( () => Open( path ) );
			// The message must name the file.
			Assert.Contains( path, exception.Message );
			File.Delete( path );
		}

		// One subfile of 17 bytes: the file is 40 + gap + 17 bytes long, so a gap of 3 is exactly a twentieth;
		// a subfile split in two is too fragmented even with no free space
		[Theory]
		[InlineData( 3, 17, 0, false )]
		[InlineData( 4, 17, 0, true )]
		[InlineData( 0, 200, 200, true )]
		public void ShouldDefrag_FreeSpaceAndSplitSubfiles( Int32 gap, Int32 firstChunk, Int32 secondChunk, bool expected )
		{
			string path = Path.GetTempFileName();
			WriteDat( path, 1, gap, secondChunk > 0 ? new Int32[] { firstChunk, secondChunk } : new Int32[] { firstChunk } );

			using( DatFile datFile = Open( path ) )
			{
				Assert.Equal( expected, datFile.ShouldDefrag );
			}
			File.Delete( path );
		}

		#endregion Tests
	}
}
