// Stand-in for iTunes' COM type library (iTunesLib): iTunes is a host program these machines lack.
// The interfaces and enums that AxITunesProxy and its example use, with iTunes' numbering where the code casts to int.
namespace iTunesLib
{
	public enum ITPlayerState { ITPlayerStateStopped = 0, ITPlayerStatePlaying = 1 }

	public enum ITTrackKind { ITTrackKindFile = 1, ITTrackKindCD = 2 }

	public enum ITArtworkFormat { ITArtworkFormatUnknown = 0, ITArtworkFormatJPEG = 1, ITArtworkFormatPNG = 2, ITArtworkFormatBMP = 3 }

	public interface IITObject
	{
		string Name { get; }
		int sourceID { get; }
		int playlistID { get; }
		int trackID { get; }
		int TrackDatabaseID { get; }
	}

	public interface IITSource : IITObject { }

	public interface IITPlaylist : IITObject { }

	public interface IITLibraryPlaylist : IITPlaylist
	{
		IITTrackCollection Tracks { get; }
	}

	public interface IITTrack : IITObject
	{
		ITTrackKind Kind { get; }
		string Artist { get; }
		string Album { get; }
		string Genre { get; }
		IITArtworkCollection Artwork { get; }
	}

	public interface IITArtwork
	{
		ITArtworkFormat Format { get; }
		void SaveArtworkToFile(string filePath);
	}

	public interface IITEncoder
	{
		string Name { get; }
	}

	public interface IITBrowserWindow
	{
		string Name { get; }
	}

	public interface IITConvertOperationStatus
	{
		IITTrackCollection Tracks { get; }
	}

	// Collections count from 1, as iTunes' do.
	public interface IITTrackCollection
	{
		int Count { get; }
		IITTrack this[int index] { get; }
	}

	public interface IITArtworkCollection
	{
		int Count { get; }
		IITArtwork this[int index] { get; }
	}

	public interface IITSourceCollection
	{
		int Count { get; }
		IITSource this[int index] { get; }
	}

	public interface IITEncoderCollection
	{
		int Count { get; }
		IITEncoder this[int index] { get; }
	}
}
