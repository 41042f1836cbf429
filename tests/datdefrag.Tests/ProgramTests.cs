/*
 * Runs Program end to end on temporary data directories, checking both the dat file bytes and the
 * console text, and checks which arguments ParseArgs accepts. Each test gets a fresh instance, so
 * every test has its own captured output and its own directory, which Dispose removes. The
 * expected files are built with DatFileTests.WriteDat, so the comparisons are byte for byte.
 */
#region Using directives

using System;
using System.IO;
using Xunit;

#endregion

namespace Ralratia.DatFileDefragmenter.Tests
{
	// Every test that touches Console is here, so that none of them run in parallel
	public class ProgramTests : IDisposable
	{
		#region Construction

		public ProgramTests()
		{
			// Console output goes into this test's own StringWriter so the assertions can search
			// the text.
			Console.SetOut( _output );
		}

		public void Dispose()
		{
			// Deletes the directory recursively, including every dat file the test wrote.
			Directory.Delete( _dataDir, true );
		}

		#endregion Construction

		#region Tests

		[Fact]
		public void Run_DefragmentsFragmentedFileAndSkipsCleanOne()
		{
			string fragmented = Path.Combine( _dataDir, "client_fragmented.dat" );
			string clean = Path.Combine( _dataDir, "client_clean.dat" );
			string expected = Path.Combine( _dataDir, "expected" );
			// Subfile data depends only on subfile and position, so the split 300 and 200 byte
			// chunks hold the same bytes as the single 500 byte chunk in the expected file, which
			// has no gaps and the same version.
			DatFileTests.WriteDat( fragmented, 7, 100, new Int32[] { 300, 200 }, new Int32[] { 400 } );
			// One unsplit subfile with no gap leaves no free space, so ShouldDefrag is false for
			// this file.
			DatFileTests.WriteDat( clean, 3, 0, new Int32[] { 50 } );
			DatFileTests.WriteDat( expected, 7, 0, new Int32[] { 500 }, new Int32[] { 400 } );
			byte[] cleanBytes = File.ReadAllBytes( clean );

			RunMain( "--datadir", _dataDir );

			Assert.Equal( File.ReadAllBytes( expected ), File.ReadAllBytes( fragmented ) );
			Assert.Equal( cleanBytes, File.ReadAllBytes( clean ) );
			Assert.Contains( "client_clean.dat does not need to be defragmented, skipping", _output.ToString() );
			Assert.Contains( "Elapsed time", _output.ToString() );
			// Only the three written files remain, so nothing extra is left in the directory.
			Assert.Equal( 3, Directory.GetFiles( _dataDir ).Length );
		}

		[Fact]
		public void Run_NotEnoughFreeSpace_LeavesFileAsItWas()
		{
			string fileName = Path.Combine( _dataDir, "client_large.dat" );
			Int64 freeSpace = new DriveInfo( Path.GetPathRoot( fileName ) ).AvailableFreeSpace;
			using( FileStream stream = File.Create( fileName ) )
			{
				// The file's length is set to the drive's free space read just before, and the
				// test then checks that this length is unchanged.
				stream.SetLength( freeSpace );
			}

			RunMain( "--datadir", _dataDir );

			Assert.Contains( "There is not enough space", _output.ToString() );
			Assert.Equal( freeSpace, new FileInfo( fileName ).Length );
			Assert.Single( Directory.GetFiles( _dataDir ) );
		}

		[Theory]
		[InlineData( false, "--datadir" )]
		[InlineData( false, "--datadir", "--quiet" )]
		[InlineData( false, "--unknown" )]
		[InlineData( false, "--help" )]
		[InlineData( false, "--usage" )]
		[InlineData( true, "--datadir", "dir", "--quiet" )]
		public void ParseArgs_AcceptsOnlyKnownOptions( bool expected, params string[] args )
		{
			// A missing directory value, an unknown option, help and usage all return false.
			Assert.Equal( expected, new Program().ParseArgs( args ) );
		}

		#endregion Tests

		#region Private implementation

		// As Main joins them: ParseArgs, then Run
		static void RunMain( params string[] args )
		{
			Program program = new Program();
			Assert.True( program.ParseArgs( args ) );
			program.Run();
		}

		#endregion Private implementation

		#region Private data

		readonly StringWriter _output = new StringWriter();
		readonly string _dataDir = Directory.CreateTempSubdirectory( "datdefrag" ).FullName;

		#endregion
	}
}
