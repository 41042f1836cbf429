/*
 * Defragments each client_*.dat file in a data directory by copying its subfiles into a fresh
 * temporary file and swapping that file in for the original. Main parses the arguments into
 * _datPath and _quietMode, then Run walks the matching files and calls RunDefrag on each.
 * RunDefrag checks free space, skips files that report no need, copies subfiles while a Recorder
 * draws progress, and renames the files into place. Ctrl+C sets a shared ManualResetEvent that
 * both loops poll after each step. Run then deletes leftover defrag_ work files, and console
 * output is serialized through one lock shared with the cancel handler.
 */
#region Using directives

using System;
using System.IO;
using System.Threading;
using Ralratia.DatFileTools;

#endregion

namespace Ralratia.DatFileDefragmenter
{
	internal class Program
	{
		#region Constants

		// Interval for status updates (in 100-nanosecond intervals for DateTime.Ticks)
		private const long		_statusUpdateInterval = 1 * 1000 * 1000 * 10;

		#endregion Constants

		#region Program entry point

		static void Main( string[] args )
		{
			Program program = new Program();

			// With no arguments ParseArgs returns true and the defaults from InitDefaults are
			// used.
			if( program.ParseArgs( args ) == true )
			{
				program.Run();
			}
			else
			{
				program.DisplayUsage();
			}
		}

		#endregion Program entry point

		#region Construction

		public Program()
		{
			InitDefaults();
		}

		void InitDefaults()
		{
			_datPath = Directory.GetCurrentDirectory();

			// Registers the handler so that Ctrl+C is delivered as CancelKeyPress rather than read
			// as input.
			Console.TreatControlCAsInput = false;
			Console.CancelKeyPress += OnConsoleCancelKey;
		}

		void OnConsoleCancelKey( object sender, ConsoleCancelEventArgs args )
		{
			lock( _outputLock )
			{
				// Setting Cancel keeps the process alive, so the loops can stop at the next poll
				// of _cleanupEvent and Run can still delete work files.
				args.Cancel = true;
				Console.WriteLine( "\nOperation canceled, please wait..." );
				_cleanupEvent.Set();
			}
		}

		#endregion Construction

		#region Public	methods

		public void DisplayUsage()
		{
			Console.WriteLine
			(
			@"
usage: datdefrag.exe [--datadir <dir>] [--quiet]

The command-line dat file defragger is a simple application that can be 
used to decrease internal defragmentation in Ralratia’s data files.

Over time, the process of applying content patches can cause fragmentation 
in the data files. Individual items in the file can be split into multiple 
chunks, and free space can be introduced between items. This causes the 
overall size of the data files to increase, and also decreases access time 
as multiple seeks are required to load an entire item from the file. Accordingly, 
client performance can suffer.

This tool attempts to decrease the amount of fragmentation in the data files 
by coalescing the items in a data file into a new clean data file. The resulting 
data file should have no unnecessary free space gaps, and each item in the data 
file should be stored in as few individual chunks as necessary.

The defrag tool will iterate over each of the data files in the game directory 
and analyze their current level of fragmentation. If the level of fragmentation 
is found to be acceptable, the file is skipped. Otherwise, the defrag tool will 
begin the copying process into a temporary file (name “defrag_<original file name>”). 
When the copy is complete, the new data file is copied into place and the old 
fragmented file is deleted.

Progress and diagnostic messages are displayed as the tool processes the data files.

The defrag tool does not attempt to address filesystem fragmentation.

--datadir : Specifies the directory that contains the data files. By default, 
            the tool will look in the current working directory.

--quiet : Supresses a number of the diagnostic messages that are displayed while 
          the tool is running.

" );
		}

		/// <summary>
		/// Returns false on --help, --usage, an unknown option or a missing --datadir value, so
		/// Main prints usage instead of running; later options override earlier ones.
		/// </summary>
		public bool ParseArgs( string[] args )
		{
			for( int i = 0; i < args.Length; ++i )
			{
				if( "--datadir".Equals( args[ i ] ) )
				{
					++i;
					// A following token that starts with "-" is treated as another option, not as
					// a directory.
					if( i == args.Length || args[ i ].StartsWith( "-" ) )
					{
						Console.WriteLine( "--datadir: Expects one argument" );
						return false;
					}
					_datPath = args[ i ];
				}
				else if( "--quiet".Equals( args[ i ] ) )
				{
					_quietMode = true;
				}
				else if( "--help".Equals( args[ i ] ) || "--usage".Equals( args[ i ] ) )
				{
					return false;
				}
				else
				{
					Console.WriteLine( "Unrecognized option: {0}", args[ i ] );
					return false;
				}
			}
			return true;
		}

		public void Run()
		{
			OutputMessage("Starting defragmentation, {0}", DateTime.Now.ToLongTimeString());
			string[] clientFiles = Directory.GetFiles( _datPath, "client_*.dat" );
			for( Int32 i = 0; i < clientFiles.Length; ++i )
			{
				string fileName = clientFiles[ i ];
				// A false result, meaning too little disk space or a cancel, stops all remaining
				// files; a skipped file returns true and the loop continues.
				if( RunDefrag( fileName ) == false )
				{
					break;
				}
				if( _cleanupEvent.WaitOne( 0, false ) == true )
				{
					break;
				}
			}
			OutputMessage( "Cleaning up" );
			// Runs after any break, so a canceled copy's defrag_ file, already closed by its using
			// block, is removed.
			CleanupWorkFiles();
			OutputMessage("Finished defragmentation, {0}", DateTime.Now.ToLongTimeString());
		}

		#endregion Public methods

		#region Private implementation

		void OutputMessage( string message, params object[] args )
		{
			lock( _outputLock )
			{
				if( !_quietMode )
				{
					Console.WriteLine( message, args );
				}
			}
		}

		/// <summary>
		/// Unlike OutputMessage, errors are printed even in quiet mode.
		/// </summary>
		void OutputError( string message, params object[] args )
		{
			lock( _outputLock )
			{
				Console.WriteLine( message, args );
			}
		}

		bool ValidateFreeSpace( string fileName )
		{
			FileInfo fileInfo = new FileInfo( fileName );
			string pathRoot = Path.GetPathRoot( fileName );
			// A root without a volume separator, such as a UNC share, is reported as inaccessible
			// instead of being checked.
			if( !pathRoot.Contains( Path.VolumeSeparatorChar.ToString() ) )
			{
				OutputError( "Unable to access {0}", fileName );
				return false;
			}
			string driveName = pathRoot.Remove( pathRoot.IndexOf( Path.VolumeSeparatorChar ) );
			DriveInfo driveInfo = new DriveInfo( pathRoot );
			// Conservative estimate of required space is 1.3 bytes of free space for every byte of the data file
			Int64 requiredBytes = (Int64)Math.Round( ( fileInfo.Length * 1.3 ) );
			// For example, a 1,000,000-byte data file needs at least 1,300,000 bytes available on
			// the drive.
			if( driveInfo.AvailableFreeSpace < requiredBytes )
			{
				OutputError
				(
					"There is not enough space on drive {0} to defragment {1}:\n\t{2:N0} bytes required\n\t{3:N0} bytes available",
					driveName.ToUpper(),
					Path.GetFileName( fileName ),
					requiredBytes,
					driveInfo.AvailableFreeSpace
				);
				return false;
			}
			return true;
		}

		bool RunDefrag( string fileName )
		{
			string file = Path.GetFileName( fileName );
			OutputMessage( "Processing {0}", file );

			if( !ValidateFreeSpace( fileName ) )
			{
				return false;
			}

			DatFileInitParams idp = new DatFileInitParams();
			idp.FileName = fileName;
			idp.IsReadOnly = true;

			// The defrag_ prefix on a client_*.dat name matches the pattern CleanupWorkFiles
			// deletes.
			string tempFilePath = Path.GetDirectoryName( fileName ) + Path.DirectorySeparatorChar + "defrag_" + file;

			using( DatFile idf = DatFile.OpenExisting( idp ) )
			{
				if( idf.ShouldDefrag == false )
				{
					OutputMessage( "{0} does not need to be defragmented, skipping", file );
					return true;
				}

				DatFileInitParams odp = new DatFileInitParams();
				odp.FileName = tempFilePath;
				odp.IsReadOnly = false;

				using( DatFile odf = DatFile.CreateNew( odp, idf ) )
				{
					OutputMessage( "Using temporary file {0}", Path.GetFileName( odp.FileName ) );

					Recorder recorder = new Recorder( idf, odf );

					foreach( Subfile iSf in idf.Subfiles )
					{
						odf.AddSubfile( iSf );
						recorder.OnFileProcessed( iSf );
						// Each subfile is disposed once copied; polling after it lets a cancel
						// return before the rename steps, leaving the original untouched.
						iSf.Dispose();
						if( _cleanupEvent.WaitOne( 0, false ) == true )
						{
							return false;
						}
					}
				}
			}

			string backupFilePath = Path.GetDirectoryName( fileName ) + Path.DirectorySeparatorChar + "backup_" + file;

			// The original is kept as backup_ until the new file is in place, so a failed move of
			// the temp file can restore it.
			File.Move( fileName, backupFilePath );

			try
			{
				File.Move( tempFilePath, fileName );
				File.Delete( backupFilePath );
			}
			catch( Exception )
			{
				if( File.Exists( backupFilePath ) )
				{
					File.Move( backupFilePath, fileName );
				}
			}

			return true;
		}

		void CleanupWorkFiles()
		{
			string[] defragFiles = Directory.GetFiles( _datPath, "defrag_client_*.dat" );
			for( int i = 0; i < defragFiles.Length; ++i )
			{
				string fileName = defragFiles[ i ];
				File.Delete( fileName );
			}
		}

		#endregion Private implementation

		#region Private data

		string _datPath = String.Empty;
		bool _quietMode = false;

		Object _outputLock = new Object();
		ManualResetEvent _cleanupEvent = new ManualResetEvent( false );

		#endregion
	}
}
