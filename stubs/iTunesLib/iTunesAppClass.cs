// Stand-in for iTunes' COM type library (iTunesLib): iTunes is a host program these machines lack.
// A library of the files it is asked to play, tags read with TagLibSharp; no sound is made.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace iTunesLib
{
	public class iTunesAppClass
	{
		private int m_NextID = 1;
		private readonly ITObject m_Source;
		private readonly LibraryPlaylist m_LibraryPlaylist;
		private readonly List<ITObject> m_Playlists = new List<ITObject>();
		private readonly Stopwatch m_Clock = new Stopwatch();
		private Track m_CurrentTrack;
		private readonly Collection<IITEncoder> m_Encoders = new Collection<IITEncoder>();
		private IITEncoder m_CurrentEncoder;
		private int m_Options;

		public iTunesAppClass()
		{
			m_Source = new ITObject { Name = "Library" };
			m_Source.sourceID = NewID();
			m_LibraryPlaylist = new LibraryPlaylist { Name = "Library", sourceID = m_Source.sourceID, playlistID = NewID() };
			m_Playlists.Add(m_LibraryPlaylist);
			foreach (string name in new[] { "AAC Encoder", "AIFF Encoder", "Lossless Encoder", "MP3 Encoder", "WAV Encoder" })
			{
				m_Encoders.Add(new ITObject { Name = name });
			}
			m_CurrentEncoder = m_Encoders[0];
		}

		public bool ForceToForegroundOnDialog { get; set; }
		public ITPlayerState PlayerState { get; private set; }
		/// <summary>
		/// Counts whole seconds of wall-clock time since the stub's clock last started, with no
		/// track length, so it keeps growing past the end of a file; iTunes reports the position
		/// within the playing track.
		/// </summary>
		public int PlayerPosition { get { return (int)m_Clock.Elapsed.TotalSeconds; } }
		public IITTrack CurrentTrack { get { return m_CurrentTrack; } }
		public IITPlaylist CurrentPlaylist { get { return m_CurrentTrack == null ? null : m_LibraryPlaylist; } }
		public IITLibraryPlaylist LibraryPlaylist { get { return m_LibraryPlaylist; } }
		public IITSource LibrarySource { get { return m_Source; } }
		public IITSourceCollection Sources { get { return new Collection<IITSource> { m_Source }; } }
		public IITEncoderCollection Encoders { get { return m_Encoders; } }
		public IITBrowserWindow BrowserWindow { get; } = new ITObject { Name = "iTunes" };

		public IITEncoder CurrentEncoder
		{
			get { return m_CurrentEncoder; }
			set { m_CurrentEncoder = value; }
		}

		public void SetOptions(int options)
		{
			m_Options = options;
		}

		public void PlayFile(string filePath)
		{
			string location = Path.GetFullPath(filePath);
			Track track = m_LibraryPlaylist.Tracks.Find(t => t.Location == location);
			if (track == null)
			{
				using (TagLib.File file = TagLib.File.Create(location))
				{
					track = AddTrack(new Track
					{
						Location = location,
						Name = string.IsNullOrEmpty(file.Tag.Title) ? Path.GetFileNameWithoutExtension(location) : file.Tag.Title,
						Artist = file.Tag.FirstPerformer,
						Album = file.Tag.Album,
						Genre = file.Tag.FirstGenre,
					});
					foreach (TagLib.IPicture picture in file.Tag.Pictures)
					{
						track.Artwork.Add(new Artwork(picture.MimeType, picture.Data.Data));
					}
				}
			}
			ChangeTrack(track);
			Play();
		}

		public void Play()
		{
			if (m_CurrentTrack == null && m_LibraryPlaylist.Tracks.Count > 0)
			{
				m_CurrentTrack = m_LibraryPlaylist.Tracks[0];
			}
			if (m_CurrentTrack != null)
			{
				PlayerState = ITPlayerState.ITPlayerStatePlaying;
				m_Clock.Start();
			}
		}

		public void Pause()
		{
			PlayerState = ITPlayerState.ITPlayerStateStopped;
			m_Clock.Stop();
		}

		public void Stop()
		{
			Pause();
			m_Clock.Reset();
		}

		public void NextTrack()
		{
			Step(1);
		}

		public void PreviousTrack()
		{
			Step(-1);
		}

		/// <summary>
		/// Only stops playback and resets the clock, and the object stays usable; iTunes' Quit
		/// closes the iTunes application.
		/// </summary>
		public void Quit()
		{
			Stop();
		}

		public IITPlaylist CreatePlaylist(string playlistName)
		{
			ITObject playlist = new ITObject { Name = playlistName, sourceID = m_Source.sourceID, playlistID = NewID() };
			m_Playlists.Add(playlist);
			return playlist;
		}

		public IITObject GetITObjectByID(int sourceID, int playlistID, int trackID, int databaseID)
		{
			if (trackID != 0 || databaseID != 0)
			{
				return m_LibraryPlaylist.Tracks.Find(t => t.sourceID == sourceID && t.playlistID == playlistID && t.trackID == trackID && t.TrackDatabaseID == databaseID);
			}
			if (playlistID != 0)
			{
				return m_Playlists.Find(p => p.sourceID == sourceID && p.playlistID == playlistID);
			}
			return sourceID == m_Source.sourceID ? m_Source : null;
		}

		/// <summary>
		/// Finishes at once and adds a library copy with new IDs that points at the same file, with
		/// no encoding and the current encoder ignored; iTunes encodes a new file with the current
		/// encoder, and the returned status can still be in progress.
		/// </summary>
		public IITConvertOperationStatus ConvertTrack2(ref object track)
		{
			ConvertStatus status = new ConvertStatus();
			status.Tracks.Add(Convert((Track)track));
			return status;
		}

		public IITConvertOperationStatus ConvertTracks2(ref object tracks)
		{
			ConvertStatus status = new ConvertStatus();
			IITTrackCollection collection = (IITTrackCollection)tracks;
			int count = collection.Count;
			for (int index = 1; index <= count; index++)
			{
				status.Tracks.Add(Convert((Track)collection[index]));
			}
			return status;
		}

		private Track Convert(Track source)
		{
			return AddTrack(new Track { Location = source.Location, Name = source.Name, Artist = source.Artist, Album = source.Album, Genre = source.Genre, Artwork = source.Artwork });
		}

		private Track AddTrack(Track track)
		{
			track.sourceID = m_Source.sourceID;
			track.playlistID = m_LibraryPlaylist.playlistID;
			track.trackID = NewID();
			track.TrackDatabaseID = NewID();
			m_LibraryPlaylist.Tracks.Add(track);
			return track;
		}

		private void Step(int offset)
		{
			int index = m_LibraryPlaylist.Tracks.IndexOf(m_CurrentTrack) + offset;
			if (m_CurrentTrack != null && index >= 0 && index < m_LibraryPlaylist.Tracks.Count)
			{
				ChangeTrack(m_LibraryPlaylist.Tracks[index]);
			}
		}

		private void ChangeTrack(Track track)
		{
			m_CurrentTrack = track;
			m_Clock.Reset();
			if (PlayerState == ITPlayerState.ITPlayerStatePlaying)
			{
				m_Clock.Start();
			}
		}

		private int NewID()
		{
			return m_NextID++;
		}
	}

	// A source, a playlist, an encoder or the browser window: each is known by its name and IDs.
	internal class ITObject : IITSource, IITPlaylist, IITEncoder, IITBrowserWindow
	{
		public string Name { get; set; }
		public int sourceID { get; set; }
		public int playlistID { get; set; }
		public int trackID { get; set; }
		public int TrackDatabaseID { get; set; }
	}

	internal class LibraryPlaylist : ITObject, IITLibraryPlaylist
	{
		public readonly Collection<Track> Tracks = new Collection<Track>();
		IITTrackCollection IITLibraryPlaylist.Tracks { get { return Tracks; } }
	}

	internal class Track : ITObject, IITTrack
	{
		public string Location;
		public ITTrackKind Kind { get { return ITTrackKind.ITTrackKindFile; } }
		public string Artist { get; set; }
		public string Album { get; set; }
		public string Genre { get; set; }
		public Collection<IITArtwork> Artwork = new Collection<IITArtwork>();
		IITArtworkCollection IITTrack.Artwork { get { return Artwork; } }
	}

	internal class Artwork : IITArtwork
	{
		private readonly byte[] m_Data;

		public Artwork(string mimeType, byte[] data)
		{
			m_Data = data;
			switch (mimeType)
			{
				case "image/jpeg": Format = ITArtworkFormat.ITArtworkFormatJPEG; break;
				case "image/png": Format = ITArtworkFormat.ITArtworkFormatPNG; break;
				case "image/bmp": Format = ITArtworkFormat.ITArtworkFormatBMP; break;
			}
		}

		public ITArtworkFormat Format { get; private set; }

		public void SaveArtworkToFile(string filePath)
		{
			File.WriteAllBytes(filePath, m_Data);
		}
	}

	internal class ConvertStatus : IITConvertOperationStatus
	{
		public readonly Collection<Track> Tracks = new Collection<Track>();
		IITTrackCollection IITConvertOperationStatus.Tracks { get { return Tracks; } }
	}

	// Holds items from 0 in code, and hands them out from 1 through the iTunes interfaces.
	public class Collection<T> : List<T>, IITTrackCollection, IITArtworkCollection, IITSourceCollection, IITEncoderCollection
	{
		IITTrack IITTrackCollection.this[int index] { get { return (IITTrack)this[index - 1]; } }
		IITArtwork IITArtworkCollection.this[int index] { get { return (IITArtwork)this[index - 1]; } }
		IITSource IITSourceCollection.this[int index] { get { return (IITSource)this[index - 1]; } }
		IITEncoder IITEncoderCollection.this[int index] { get { return (IITEncoder)this[index - 1]; } }
	}
}
