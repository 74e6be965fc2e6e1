/*
 * Declares the contract, given a fixed GUID for COM, through which a host drives the iTunes COM
 * library: playback commands, lookup of sources, playlists and tracks, track conversion,
 * per-application settings, resource strings and screen-saver handling. Members return iTunesLib
 * COM interfaces directly.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using iTunesLib;

namespace AxITunesProxy
{
    // Defines the interface IiTunesProxy
    [GuidAttribute("56A42233-E930-47d6-8264-D9BEDF74A796")]
    public interface IiTunesProxy
    {
        void Initialize(string indexHTMLPage);
        void InitResourceStrings(string curDir);
        bool IsITAvailable();
        /// <summary>
        /// The four integer IDs together pick out one object, from a source down to a single track,
        /// as in the iTunes COM object model.
        /// </summary>
        IITObject GetITObjectByID(int sourceid, int playlistid, int trackid, int trackdatabaseid);
        IITPlaylist CreatePlaylist(string playlistname);
        /// <summary>
        /// Both conversion calls return an operation status object, so progress can be followed
        /// after the call returns.
        /// </summary>
        IITConvertOperationStatus ConvertTracks2(IITTrackCollection tracks);
        IITConvertOperationStatus ConvertTrack2(IITTrack track);
        void Play();
        void PlayFile(string filePath);
        void Pause();
        void PreviousTrack();
        void NextTrack();
        void Stop();
        void Quit();
        void StartTrackTimer();
        void ContinueTrackTimer(bool bContinue);
        string GetSystemString(string strLib, uint nStringID);
        string GetResourceString(string resourceID);
        string CreateTrackArtwork(IITTrack track);
        void Close();
        void SetAppCfgInt(string strKey, int nVal);
        void SetAppCfgString(string strKey, string strVal);
        /// <summary>
        /// The two setters above write either int or string values, so this getter returns object
        /// and callers must cast it.
        /// </summary>
        object GetAppCfg(string strKey);
        IITEncoderCollection Encoders { get; }
        IITEncoder CurrentEncoder { get; }
        int PlayerState { get; }
        int PlayerPosition { get; }
        IITLibraryPlaylist LibraryPlaylist { get; }
        IITSource LibrarySource { get; }
        IITSourceCollection Sources { get; }
        IITPlaylist CurrentPlaylist { get; }
        IITTrack CurrentTrack { get; }
        bool ForceToForegroundOnDialog { get; set; }
        bool QuitIT { get; set; }
        IITBrowserWindow BrowserWindow { get; }
        string CurrentDirectory { get; }
        string ScreenSaverTweak { get; set; }
        object[] Albums { get; }
        object[] Artists { get; }
        object[] Genres { get; }
        bool FileExists(string filepath);
        bool IsPluginDisabled();
        void CleanupHungComponents();
        bool IsMediaPlayerSetupComplete();
        void StoreScreenSaver();
        void SuppressScreenSaver();
        void RestoreScreenSaver();
    }
}
