/*
 * Drives the wrapper from the command line. It initializes with the page URL in args[0] and plays
 * each later argument that names an existing file. For any other argument it prints the resource
 * string. It then prints the current track, the library lists and the artwork path, and pumps
 * messages for 3.5 seconds so elapsed-time events print before Close.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using AxITunesProxy;

namespace Example
{
	// Does the hosting page's part: Example.exe <page-url> <audio file or string ID>...
	class Program
	{
		static void Main(string[] args)
		{
			AxITunesWrapper player = new AxITunesWrapper();
			player.ElapsedTime += new ElapsedTimeEventHandler(elapsedTime => Console.WriteLine("Elapsed: " + elapsedTime));
			player.Initialize(args[0]);
			player.InitResourceStrings(args[0]);

			for (int i = 1; i < args.Length; i++)
			{
				if (player.FileExists(args[i]))
					player.PlayFile(args[i]);
				else
					Console.WriteLine(args[i] + " = " + player.GetResourceString(args[i]));
			}

			Console.WriteLine("Current track: " + (player.CurrentTrack == null ? "" : player.CurrentTrack.Name));
			Console.WriteLine("Albums: " + Join(player.Albums));
			Console.WriteLine("Artists: " + Join(player.Artists));
			Console.WriteLine("Genres: " + Join(player.Genres));
			if (player.CurrentTrack != null)
				Console.WriteLine("Artwork: " + player.CreateTrackArtwork(player.CurrentTrack));

			player.StartTrackTimer();
			Stopwatch clock = Stopwatch.StartNew();
			while (clock.ElapsedMilliseconds < 3500)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(20);
			}
			player.Close();
		}

		static string Join(object[] list)
		{
			// A null list prints as an empty string.
			return list == null ? "" : string.Join(", ", list);
		}
	}
}
