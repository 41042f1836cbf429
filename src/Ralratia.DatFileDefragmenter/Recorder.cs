/*
 * Tracks copy throughput for one source-to-target copy and redraws a single-line console progress
 * bar. RunDefrag calls OnFileProcessed after each subfile is added. Bytes build up over a period
 * that is printed and restarted once two seconds pass or the target holds as many subfiles as the
 * source. At that last point it also writes an elapsed-time summary.
 */
#region Using directives

using System;
using Ralratia.DatFileTools;

#endregion

namespace Ralratia.DatFileDefragmenter
{
	internal class Recorder
	{
		#region Construction

		internal Recorder( DatFile sourceFile, DatFile targetFile )
		{
			_sourceFile	= sourceFile;
			_targetFile	= targetFile;

			_initialTick = DateTime.Now.Ticks;

			Reset();
		}

		#endregion Construction

		#region Public methods

		public void Reset()
		{
			_thisQuantumTick = DateTime.Now.Ticks;
			_thisQuantumBytes = 0;
		}

		public void OnFileProcessed( Subfile subfile )
		{
			_thisQuantumBytes += subfile.Size;

			long thisTime = DateTime.Now.Ticks;
			long elapsedTicks = thisTime - _thisQuantumTick;

			// 20,000,000 ticks is two seconds; the subfile-count match forces a final print.
			bool printStats = elapsedTicks >= 20000000 || _sourceFile.CachedNumSubfiles == _targetFile.CachedNumSubfiles;
			if( printStats )
			{
				// Stats calculated per Ticks (while there are 10,000,000 ticks in a second)
				float megabytesPerSecond = elapsedTicks > 0 ? (float) ( _thisQuantumBytes * 10 ) / elapsedTicks : 0;
				// Ratio of bytes written so far; at 0.5 the bar shows 17 of 35 atoms, capped at 35
				// in case it exceeds 1.
				float progress = (float)_targetFile.CachedSize / _sourceFile.CachedSize;
				int numAtoms = Math.Min( (int)( _numProgressAtoms * progress ), _numProgressAtoms );
				bool atEnd = _sourceFile.CachedNumSubfiles == _targetFile.CachedNumSubfiles;
				if( atEnd )
				{
					progress = 1f;
					numAtoms = _numProgressAtoms;
				}
				// Returning to column zero of the current row redraws the bar over itself.
				Console.SetCursorPosition(0, Console.CursorTop);
				Console.Write("{0:P0} [", progress );
				for( int i = 0; i < _numProgressAtoms; i++ )
				{
					if( i < numAtoms )
					{
						Console.Write("=");
					}
					else
					{
						Console.Write(" ");
					}
				}
				// Bytes times 10 over ticks gives megabytes per second; 4,000,000 bytes in
				// 20,000,000 ticks prints 2.00.
				Console.Write("] {0:F2} MB/sec", megabytesPerSecond );

				if( atEnd )
				{
					// Time is calculated per seconds (10,000,000 ticks)
					float elapsedSeconds = ( thisTime - _initialTick ) / 10000000f;
					Console.WriteLine("\nElapsed time: {0:F2} seconds, average rate {1:F2} MB/sec", elapsedSeconds, _targetFile.CachedSize / 1000000f / elapsedSeconds );
				}
				Reset();
			}
		}
		#endregion

		#region Private data

		const int _numProgressAtoms	= 35;

		readonly DatFile	_sourceFile = null;
		readonly DatFile	_targetFile	= null;

		/// <summary>
		/// Start tick and byte count of the current reporting period, restarted by Reset after each
		/// print.
		/// </summary>
		long _thisQuantumTick = 0;
		long _thisQuantumBytes = 0;

		long _initialTick = 0;

		#endregion
	}
}
