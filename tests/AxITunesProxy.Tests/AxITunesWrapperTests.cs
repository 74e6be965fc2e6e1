using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AxITunesProxy;
using iTunesLib;
using Microsoft.Win32;
using Xunit;

namespace AxITunesProxy.Tests
{
	// Drives a real AxITunesWrapper, with the iTunes stand-in behind it, as the hosting page does.
	public class AxITunesWrapperTests : IDisposable
	{
		/// <summary>
		/// Picture bytes for the artwork test, which reads the saved artwork file back and expects
		/// exactly these bytes.
		/// </summary>
		private static readonly byte[] s_Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
		private readonly string m_Dir;
		private readonly string m_PageUrl;
		private readonly AxITunesWrapper m_Player = new AxITunesWrapper();

		public AxITunesWrapperTests()
		{
			// The control turns the page URL into a relative folder; the page runs from the root, and
			// Mono's IOMAP finds a relative, backslashed file only on a path that starts with ".".
			Directory.SetCurrentDirectory("/");
			// A GUID in "N" form, 32 hex digits with no dashes, gives each test its own folder.
			m_Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(m_Dir);
			m_PageUrl = "file:///." + m_Dir + "/index.html";
			m_Player.Initialize(m_PageUrl);
		}

		public void Dispose()
		{
			m_Player.Close();
			Directory.Delete(m_Dir, true);
		}

		/// <summary>
		/// Writes a silent WAV file and tags it with TagLibSharp; the stub takes the track's name,
		/// artist, album, genre and pictures from those tags.
		/// </summary>
		private string WriteTrack(string title, string artist, string album, string genre, bool withPicture = false)
		{
			string path = Path.Combine(m_Dir, title + ".wav");
			using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
			{
				writer.Write(Encoding.ASCII.GetBytes("RIFF"));
				// The RIFF size counts every byte after this field: 4 for "WAVE", 24 for the fmt
				// chunk and 8 for the data chunk header make 36, plus the 800 sample bytes.
				writer.Write(36 + 800);
				writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
				writer.Write(16);
				writer.Write((short)1);
				writer.Write((short)1);
				writer.Write(8000);
				writer.Write(8000);
				writer.Write((short)1);
				writer.Write((short)8);
				writer.Write(Encoding.ASCII.GetBytes("data"));
				writer.Write(800);
				writer.Write(new byte[800]);
			}
			using (TagLib.File file = TagLib.File.Create(path))
			{
				file.Tag.Title = title;
				file.Tag.Performers = new[] { artist };
				file.Tag.Album = album;
				file.Tag.Genres = new[] { genre };
				if (withPicture)
					file.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(new TagLib.ByteVector(s_Png)) { MimeType = "image/png" } };
				file.Save();
			}
			return path;
		}

		/// <summary>
		/// Pumps the message loop for the given time, 20 ms a pass; the elapsed-time test waits
		/// here for its ticks to arrive.
		/// </summary>
		private static void PumpMessages(int milliseconds)
		{
			Stopwatch clock = Stopwatch.StartNew();
			while (clock.ElapsedMilliseconds < milliseconds)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		private static RegistryKey Key(string path)
		{
			return Registry.CurrentUser.CreateSubKey(path);
		}

		private static void SetScreenSaveActive(string value)
		{
			using (RegistryKey desktop = Key(@"Control Panel\Desktop"))
				desktop.SetValue("ScreenSaveActive", value);
		}

		private static object ScreenSaveActive()
		{
			using (RegistryKey desktop = Key(@"Control Panel\Desktop"))
				return desktop.GetValue("ScreenSaveActive");
		}

		private static Process StartProcessNamed(string dir, string name)
		{
			string path = Path.Combine(dir, name);
			// The copy of /bin/sleep runs for 30 seconds under the given file name, so code that
			// looks processes up by name finds "wmplayer" or "itunes" without those programs.
			File.Copy("/bin/sleep", path);
			return Process.Start(path, "30");
		}

		[Fact]
		public void InitializeConnectsToITunesAndAnswersSafetyQueries()
		{
			Assert.Equal("." + m_Dir.Replace("/", @"\") + @"\", m_Player.CurrentDirectory);
			Assert.True(m_Player.ForceToForegroundOnDialog);
			IObjectSafety safety = m_Player;
			Guid iid = typeof(IiTunesProxy).GUID;
			int supported = 0, enabled = 0;
			Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref iid, ref supported, ref enabled));
			// 3 sets both IObjectSafety options, safe for untrusted callers (1) and safe for
			// untrusted data (2); both calls are expected to return 0, S_OK.
			Assert.Equal(0, safety.SetInterfaceSafetyOptions(ref iid, 3, 3));
		}

		[Fact]
		public void ITunesIsNotAvailableWithoutItsFiles()
		{
			Assert.False(m_Player.IsITAvailable());
		}

		[Fact]
		public void ResourceStringsComeFromTheCulturesSectionElseDefault()
		{
			// Lookups ignore case ("play" finds PLAY), and ';' and '#' lines are comments. fr-FR
			// reads [FR], while de-DE, which has no section, falls back to [default], as the
			// asserts below expect.
			File.WriteAllText(Path.Combine(m_Dir, "res.gstr"), "[default]\n; comment\nPLAY = Play\nNO TRACKS = Empty\n[FR]\n# comment\nPLAY = Lecture\n");
			CultureInfo culture = Thread.CurrentThread.CurrentCulture;
			try
			{
				Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
				m_Player.InitResourceStrings(m_PageUrl);
				Assert.Equal("Lecture", m_Player.GetResourceString("play"));

				Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
				m_Player.InitResourceStrings(m_PageUrl);
				Assert.Equal("Play", m_Player.GetResourceString("PLAY"));
				Assert.Equal("Empty", m_Player.GetResourceString("no tracks"));
				Assert.Equal("Missing ID:Stop", m_Player.GetResourceString("Stop"));
			}
			finally
			{
				// Restored in finally so a failed assert does not leave later code on this thread
				// in another culture.
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void PlaybackMovesTheCurrentTrackAndState()
		{
			string first = WriteTrack("First", "A", "B", "C");
			m_Player.PlayFile(first);
			m_Player.PlayFile(WriteTrack("Second", "A", "B", "C"));
			// The stub finds First by its full path instead of adding it again, so the library
			// stays First, Second, and the next and previous steps below move between those two.
			m_Player.PlayFile(first);
			Assert.Equal("First", m_Player.CurrentTrack.Name);
			Assert.Equal(1, m_Player.PlayerState);
			m_Player.Pause();
			Assert.Equal(0, m_Player.PlayerState);
			m_Player.Play();
			Assert.Equal(1, m_Player.PlayerState);
			m_Player.NextTrack();
			Assert.Equal("Second", m_Player.CurrentTrack.Name);
			m_Player.PreviousTrack();
			Assert.Equal("First", m_Player.CurrentTrack.Name);
			m_Player.Stop();
			Assert.Equal(0, m_Player.PlayerState);
			Assert.Equal(0, m_Player.PlayerPosition);
		}

		[Fact]
		public void ElapsedTimeArrivesWhileTheTimerRuns()
		{
			List<string> times = new List<string>();
			m_Player.ElapsedTime += time => times.Add(time);
			m_Player.PlayFile(WriteTrack("First", "A", "B", "C"));
			m_Player.StartTrackTimer();
			PumpMessages(2500);
			Assert.NotEmpty(times);
			// The stub's clock starts at PlayFile, so the first tick falls within a few seconds:
			// 0:00:00 to 0:00:02.
			Assert.Matches(@"^0:00:0[0-2]$", times[0]);

			m_Player.ContinueTrackTimer(false);
			times.Clear();
			PumpMessages(1500);
			Assert.Empty(times);
		}

		[Fact]
		public void ElapsedTimeIsFormattedAsHoursMinutesSeconds()
		{
			// Reflection reaches the private instance formatter; if it is renamed, GetMethod
			// returns null and Invoke throws.
			MethodInfo format = typeof(AxITunesWrapper).GetMethod("GetFormattedElapsedTimeFromSeconds", BindingFlags.NonPublic | BindingFlags.Instance);
			Dictionary<double, string> cases = new Dictionary<double, string>
			{
				{ 5, "0:00:05" }, { 42, "0:00:42" }, { 65, "0:01:05" }, { 725, "0:12:05" },
				{ 3600, "1:00:00" }, { 3650, "1:00:50" }, { 3725, "1:02:05" }, { 4265, "1:11:05" }, { 4310, "1:11:50" },
			};
			// Hours are not padded, while minutes and seconds take two digits: 3725 = 3600 + 2 ×
			// 60 + 5 gives "1:02:05".
			foreach (KeyValuePair<double, string> c in cases)
			{
				Assert.Equal(c.Value, format.Invoke(m_Player, new object[] { c.Key }));
			}
		}

		[Fact]
		public void LibraryListsHoldEachValueOnceSorted()
		{
			m_Player.PlayFile(WriteTrack("One", "Zed", "Second Album", "Rock"));
			m_Player.PlayFile(WriteTrack("Two", "zed", "First Album", "rock"));
			m_Player.PlayFile(WriteTrack("Three", "Abba", "first album", "Jazz"));
			// "Zed"/"zed", "Rock"/"rock" and "First Album"/"first album" each collapse to one
			// entry that keeps the spelling of the earliest track played, and each list is sorted.
			Assert.Equal(new object[] { "First Album", "Second Album" }, m_Player.Albums);
			Assert.Equal(new object[] { "Abba", "Zed" }, m_Player.Artists);
			Assert.Equal(new object[] { "Jazz", "Rock" }, m_Player.Genres);
		}

		[Fact]
		public void ObjectIsFoundByItsFourIDs()
		{
			m_Player.PlayFile(WriteTrack("One", "A", "B", "C"));
			IITTrack track = m_Player.CurrentTrack;
			// The second track gets other IDs from the stub's shared counter, so the lookup must
			// pick the first of two tracks.
			m_Player.PlayFile(WriteTrack("Two", "A", "B", "C"));
			Assert.Same(track, m_Player.GetITObjectByID(track.sourceID, track.playlistID, track.trackID, track.TrackDatabaseID));
		}

		[Fact]
		public void CreatePlaylistReturnsThePlaylistMade()
		{
			Assert.Equal("Party", m_Player.CreatePlaylist("Party").Name);
		}

		[Fact]
		public void ConversionReturnsTheConvertedTracks()
		{
			m_Player.PlayFile(WriteTrack("One", "A", "B", "C"));
			IITTrackCollection converted = m_Player.ConvertTrack2(m_Player.CurrentTrack).Tracks;
			Assert.Equal(1, converted.Count);
			Assert.Equal("One", converted[1].Name);
			Assert.NotEqual(m_Player.CurrentTrack.TrackDatabaseID, converted[1].TrackDatabaseID);

			// The library now holds One and its copy; the stub reads Count before appending, so
			// converting the library yields two tracks.
			Assert.Equal(2, m_Player.ConvertTracks2(m_Player.LibraryPlaylist.Tracks).Tracks.Count);
		}

		[Fact]
		public void ArtworkIsSavedUnderItsFormatsExtensionElseTheDefaultImage()
		{
			m_Player.PlayFile(WriteTrack("Plain", "A", "B", "C"));
			Assert.Equal("Images/Itunes_icon-lg.jpg", m_Player.CreateTrackArtwork(m_Player.CurrentTrack));

			m_Player.PlayFile(WriteTrack("Pictured", "A", "B", "C", true));
			string path = m_Player.CreateTrackArtwork(m_Player.CurrentTrack);
			// The file is named after TrackDatabaseID, with the extension of its PNG format,
			// inside a musicart folder.
			Assert.EndsWith(@"\MellaDor\musicart\" + m_Player.CurrentTrack.TrackDatabaseID + ".png", path);
			Assert.Equal(s_Png, File.ReadAllBytes(path));
		}

		[Fact]
		public void SettingsAreKeptInTheRegistry()
		{
			m_Player.SetAppCfgInt("Volume", 7);
			m_Player.SetAppCfgString("Skin", "Dark");
			m_Player.ScreenSaverTweak = "1";
			Assert.Equal(7, m_Player.GetAppCfg("Volume"));
			Assert.Equal("Dark", m_Player.GetAppCfg("Skin"));
			Assert.Equal("1", m_Player.ScreenSaverTweak);
			Assert.Null(m_Player.GetAppCfg("Nothing"));
		}

		[Fact]
		public void ScreenSaverIsSuppressedAsTheTweakSaysAndRestored()
		{
			SetScreenSaveActive("1");
			m_Player.StoreScreenSaver();
			m_Player.ScreenSaverTweak = "1";
			// StoreScreenSaver saved "1"; with the tweak "1", suppressing writes "0" and
			// RestoreScreenSaver puts "1" back.
			m_Player.SuppressScreenSaver();
			Assert.Equal("0", ScreenSaveActive());
			m_Player.RestoreScreenSaver();
			Assert.Equal("1", ScreenSaveActive());

			SetScreenSaveActive("0");
			m_Player.ScreenSaverTweak = "0";
			m_Player.SuppressScreenSaver();
			// With the tweak "0" and the value set to "0" just before, suppressing is expected to
			// leave "1", as was stored at the start.
			Assert.Equal("1", ScreenSaveActive());
		}

		[Fact]
		public void MediaPlayerChecksReadItsRegistryValues()
		{
			const string player = @"Software\Microsoft\MediaPlayer";
			// Both trees are cleared first, with no error if they are absent, so leftovers from
			// earlier runs cannot decide the checks.
			Registry.CurrentUser.DeleteSubKeyTree(player, false);
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows Media", false);
			Assert.False(m_Player.IsMediaPlayerSetupComplete());
			Key(player + @"\Preferences").SetValue("AcceptedPrivacyStatement", 0);
			Assert.False(m_Player.IsMediaPlayerSetupComplete());
			Key(player + @"\Preferences").SetValue("AcceptedPrivacyStatement", 1);
			Assert.True(m_Player.IsMediaPlayerSetupComplete());
			Registry.CurrentUser.DeleteSubKeyTree(player);
			Key(@"Software\Microsoft\Windows Media\WMSDK\General").SetValue("UniqueID", "x");
			Assert.True(m_Player.IsMediaPlayerSetupComplete());
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows Media");

			// With no health records, or no Health key, the plug-in's own Running value tells.
			RegistryKey plugin = Key(player + @"\UIPlugins\{2C5FD589-8320-45B9-8A33-39FFB37250D5}");
			Assert.True(m_Player.IsMediaPlayerSetupComplete());
			plugin.SetValue("Running", 0);
			Assert.True(m_Player.IsPluginDisabled());
			Key(player + @"\Health");
			plugin.SetValue("Running", 1);
			Assert.False(m_Player.IsPluginDisabled());

			// A health record's value 32: 0 means disabled, else the plug-in tells; none means enabled.
			RegistryKey health = Key(player + @"\Health\{Record}");
			Assert.False(m_Player.IsPluginDisabled());
			health.SetValue("32", 0);
			Assert.True(m_Player.IsPluginDisabled());
			health.SetValue("32", 1);
			Assert.False(m_Player.IsPluginDisabled());
			plugin.SetValue("Running", 0);
			Assert.True(m_Player.IsPluginDisabled());

			// A running player with no health records, or no Health key, is taken as enabled.
			Registry.CurrentUser.DeleteSubKeyTree(player + @"\Health\{Record}");
			// Running is still 0 from above, so these asserts rest on the wmplayer process being
			// found.
			Process wmplayer = StartProcessNamed(m_Dir, "wmplayer");
			try
			{
				Assert.False(m_Player.IsPluginDisabled());
				Registry.CurrentUser.DeleteSubKeyTree(player + @"\Health");
				Assert.False(m_Player.IsPluginDisabled());
			}
			finally
			{
				wmplayer.Kill();
			}
		}

		[Fact]
		public void CleanupEndsAHungITunesProcess()
		{
			Process itunes = StartProcessNamed(m_Dir, "itunes");
			m_Player.CleanupHungComponents();
			// WaitForExit(5000) returning true shows the cleanup ended the 30-second sleep early.
			Assert.True(itunes.WaitForExit(5000));
		}

		[Fact]
		public void CloseWithQuitITStopsITunesAndDropsTheConnection()
		{
			// Read from the private field before Close, so the stub's own state can be checked
			// after the wrapper drops it.
			iTunesAppClass app = (iTunesAppClass)typeof(AxITunesWrapper).GetField("m_iTunesApp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_Player);
			m_Player.PlayFile(WriteTrack("One", "A", "B", "C"));
			m_Player.QuitIT = true;
			m_Player.Close();
			// The stub's Quit only stops playback, so Stopped shows that Quit was called.
			Assert.Equal(ITPlayerState.ITPlayerStateStopped, app.PlayerState);
			Assert.Null(m_Player.CurrentTrack);
			Assert.Equal(-1, m_Player.PlayerState);
		}
	}
}
