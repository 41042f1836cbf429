// Layout of a dat file, little-endian:
//   header, 20 bytes at offset 0: Int32 magic 0x54414452 ("RDAT"), Int32 version,
//     Int32 number of subfiles, Int64 offset of the directory
//   data: each subfile's bytes in one or more chunks anywhere between the header and
//     the directory; bytes that no chunk covers are free space
//   directory: for each subfile, Int32 id, Int32 number of chunks, then each chunk's
//     Int64 offset and Int32 length; a subfile's bytes are its chunks read in order

#region Using directives

using System;
using System.Collections.Generic;
using System.IO;

#endregion

namespace Ralratia.DatFileTools
{
	/// <summary>
	/// Reads the whole directory on open; a file made by CreateNew gets its directory and header
	/// only when disposed.
	/// </summary>
	public class DatFile : IDisposable
	{
		#region Constants

		private const Int32		_magic = 0x54414452;
		private const Int32		_headerLength = 20;

		#endregion Constants

		#region Construction

		DatFile( DatFileInitParams initParams, FileMode mode )
		{
			FileAccess access = initParams.IsReadOnly ? FileAccess.Read : FileAccess.ReadWrite;
			// FileShare.Read lets other readers open the file but not writers.
			_stream = new FileStream( initParams.FileName, mode, access, FileShare.Read );
		}

		public static DatFile OpenExisting( DatFileInitParams initParams )
		{
			DatFile datFile = new DatFile( initParams, FileMode.Open );
			BinaryReader reader = new BinaryReader( datFile._stream );
			// Checking the length first makes a short file fail with InvalidDataException instead
			// of running out of stream.
			if( datFile._stream.Length < _headerLength || reader.ReadInt32() != _magic )
			{
				datFile.Dispose();
				throw new InvalidDataException( String.Format( "{0} is not a dat file", initParams.FileName ) );
			}

			datFile._version = reader.ReadInt32();
			datFile.CachedNumSubfiles = reader.ReadInt32();
			// The reader continues from here, so the directory is parsed in order.
			datFile._stream.Position = reader.ReadInt64();
			// Includes header and directory, which ShouldDefrag counts as used.
			datFile.CachedSize = datFile._stream.Length;

			for( Int32 i = 0; i < datFile.CachedNumSubfiles; ++i )
			{
				Int32 id = reader.ReadInt32();
				Int32 numChunks = reader.ReadInt32();
				Int64[] chunkOffsets = new Int64[ numChunks ];
				Int32[] chunkLengths = new Int32[ numChunks ];
				for( Int32 c = 0; c < numChunks; ++c )
				{
					chunkOffsets[ c ] = reader.ReadInt64();
					chunkLengths[ c ] = reader.ReadInt32();
				}
				datFile._subfiles.Add( new Subfile( datFile, id, chunkOffsets, chunkLengths ) );
			}
			return datFile;
		}

		/// <summary>
		/// Overwrites any file at that name and takes only the version from the template; the
		/// subfile count grows with AddSubfile, and the first 20 bytes stay free for the header.
		/// </summary>
		public static DatFile CreateNew( DatFileInitParams initParams, DatFile template )
		{
			DatFile datFile = new DatFile( initParams, FileMode.Create );
			datFile._writer = new BinaryWriter( datFile._stream );
			datFile._version = template._version;
			datFile.CachedSize = _headerLength;
			return datFile;
		}

		#endregion Construction

		#region Public methods

		public Int32 CachedNumSubfiles { get; private set; }
		public Int64 CachedSize { get; private set; }

		public IEnumerable<Subfile> Subfiles
		{
			get { return _subfiles; }
		}

		// Too fragmented when any subfile is split, or more than a twentieth of the file is free space
		public bool ShouldDefrag
		{
			get
			{
				Int64 usedBytes = _headerLength;
				foreach( Subfile subfile in _subfiles )
				{
					if( subfile.ChunkOffsets.Length > 1 )
					{
						return true;
					}
					// Its bytes, and its directory entry: id, number of chunks, one offset and length
					usedBytes += subfile.Size + 8 + 12;
				}
				// More than 5% free. For example a 60-byte file with 57 used gives 3 * 20 = 60,
				// not more than 60, so false.
				return ( CachedSize - usedBytes ) * 20 > CachedSize;
			}
		}

		// Writes the subfile's bytes in one chunk after the last one
		public void AddSubfile( Subfile subfile )
		{
			byte[] data = subfile.ReadData();
			// CachedSize is the end of the data here, since the directory is written only on
			// Dispose.
			_stream.Position = CachedSize;
			_stream.Write( data, 0, data.Length );
			_subfiles.Add( new Subfile( this, subfile.Id, new Int64[] { CachedSize }, new Int32[] { data.Length } ) );
			CachedSize += data.Length;
			++CachedNumSubfiles;
		}

		public void Dispose()
		{
			// Only files made by CreateNew have a writer; opened files are just closed.
			if( _writer != null )
			{
				_stream.Position = CachedSize;
				foreach( Subfile subfile in _subfiles )
				{
					_writer.Write( subfile.Id );
					_writer.Write( subfile.ChunkOffsets.Length );
					for( Int32 c = 0; c < subfile.ChunkOffsets.Length; ++c )
					{
						_writer.Write( subfile.ChunkOffsets[ c ] );
						_writer.Write( subfile.ChunkLengths[ c ] );
					}
				}
				_stream.Position = 0;
				_writer.Write( _magic );
				_writer.Write( _version );
				_writer.Write( CachedNumSubfiles );
				// CachedSize is where the directory was just written, so it becomes the directory
				// offset.
				_writer.Write( CachedSize );
				_writer.Flush();
			}
			_stream.Dispose();
		}

		#endregion Public methods

		#region Internal methods

		internal Stream Stream
		{
			get { return _stream; }
		}

		#endregion Internal methods

		#region Private data

		readonly FileStream		_stream = null;
		BinaryWriter			_writer = null;
		Int32					_version = 0;
		List<Subfile>			_subfiles = new List<Subfile>();

		#endregion
	}
}
