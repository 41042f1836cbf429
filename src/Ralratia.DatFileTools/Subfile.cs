/*
 * Describes one subfile of an open DatFile by its id and its ordered chunk offsets and lengths,
 * and reads its bytes from that DatFile's stream into one cached buffer that Dispose releases.
 */
#region Using directives

using System;

#endregion

namespace Ralratia.DatFileTools
{
	public class Subfile : IDisposable
	{
		#region Construction

		internal Subfile( DatFile datFile, Int32 id, Int64[] chunkOffsets, Int32[] chunkLengths )
		{
			_datFile = datFile;
			Id = id;
			ChunkOffsets = chunkOffsets;
			ChunkLengths = chunkLengths;

			// Size is the sum of the chunk lengths, so chunks of 300 and 200 bytes give a Size of
			// 500.
			for( Int32 i = 0; i < chunkLengths.Length; ++i )
			{
				Size += chunkLengths[ i ];
			}
		}

		#endregion Construction

		#region Public methods

		public Int64 Size { get; private set; }

		public void Dispose()
		{
			// Only the cached buffer is dropped, so a later ReadData reads the chunks from the
			// stream again.
			_data = null;
		}

		#endregion Public methods

		#region Internal methods

		internal Int32 Id { get; private set; }
		internal Int64[] ChunkOffsets { get; private set; }
		internal Int32[] ChunkLengths { get; private set; }

		// Reads the chunks in order into one buffer, kept until Dispose
		internal byte[] ReadData()
		{
			if( _data == null )
			{
				_data = new byte[ Size ];
				Int32 position = 0;
				for( Int32 i = 0; i < ChunkOffsets.Length; ++i )
				{
					// The stream is shared with the DatFile and other subfiles, so its position is
					// set before every chunk rather than relied on.
					_datFile.Stream.Position = ChunkOffsets[ i ];
					_datFile.Stream.ReadExactly( _data, position, ChunkLengths[ i ] );
					position += ChunkLengths[ i ];
				}
			}
			return _data;
		}

		#endregion Internal methods

		#region Private data

		readonly DatFile	_datFile = null;
		byte[]				_data = null;

		#endregion
	}
}
