/*
 * Exposes an iTunes COM application object to a COM or script client, along with helpers for
 * playback, library data, artwork, registry settings, the screen saver and localized strings. A
 * client first calls Initialize to create the iTunes object, and InitResourceStrings to load a
 * string table; most other members check m_iTunesApp for null and swallow exceptions, returning
 * null, -1 or false instead. A one-second Windows Forms timer reads the player position, formats
 * it as h:mm:ss and raises ElapsedTime. Album, artist and genre lists are built on first request
 * and cached. Close releases the COM object and disposes the timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using System.Reflection;
using System.Diagnostics;

using iTunesLib;

namespace AxITunesProxy
{
	/// <summary>
	/// The Guid and ProgId let COM clients create this class by name, AutoDispatch exposes it
	/// through late-bound IDispatch, and ComSourceInterfaces publishes the ElapsedTime event to COM
	/// sinks through DEventsIiTunesProxy.
	/// </summary>
	[Guid("135B4A7E-C549-49f2-9DBD-AD9418C829F5"), ClassInterface(ClassInterfaceType.AutoDispatch)]
	[ProgId("AxITunesProxy.AxITunesWrapper"), ComSourceInterfaces(typeof(DEventsIiTunesProxy))]
	public class AxITunesWrapper : IiTunesProxy, IObjectSafety, IDisposable
	{
		#region Construction
		/// <summary>
		/// SCREEN_SAVE_ACTIVE names a value under the Control Panel\Desktop registry key;
		/// SCREEN_SAVER_TWEAK names a value in this program's own settings key, read and written
		/// through GetAppCfg and SetAppCfgString.
		/// </summary>
		const string SCREEN_SAVE_ACTIVE = "ScreenSaveActive";
		const string SCREEN_SAVER_TWEAK = "ScreenSaverTweakActive";
		/// <summary>
		/// Windows Forms timer, so Tick runs on the thread that owns the message loop; it is only
		/// started by StartTrackTimer or ContinueTrackTimer(true).
		/// </summary>
		System.Windows.Forms.Timer m_Timer	= null;
		/// <summary>
		/// These defaults are overwritten whenever GetLangCountryInfo runs.
		/// </summary>
		private string _strLang = "EN";
		private string _strCountry = "US";
		private string _strLangCountry = "EN_US";
		/// <summary>
		/// Screen-saver setting captured at construction and by StoreScreenSaver, written back by
		/// RestoreScreenSaver; it is null if the registry value is absent.
		/// </summary>
		private string _screenSaveActiveStored = "";

		/// <summary>
		/// Captures the screen-saver setting before anything can change it, and wires up the tick
		/// handler without starting the timer.
		/// </summary>
		public AxITunesWrapper()
		{
			_screenSaveActiveStored = GetScreenSaverSetting();
			m_Timer = new System.Windows.Forms.Timer();
			m_Timer.Interval = 1000;
			m_Timer.Tick += new EventHandler(m_Timer_Tick);
			m_CurrentDirectory = "";
		}

		/// <summary>
		/// Creates the iTunes application only once; later calls leave both it and
		/// m_CurrentDirectory unchanged.
		/// </summary>
		public void Initialize(string indexHTMLPage)
		{
			try
			{
				if (m_iTunesApp == null)
				{
					// Create the application
					m_iTunesApp = new iTunesAppClass();

					m_iTunesApp.SetOptions(34758362);
					m_iTunesApp.ForceToForegroundOnDialog = true;

					int i=indexHTMLPage.LastIndexOf("/");
					m_CurrentDirectory = indexHTMLPage.Substring(0, i+1);
					m_CurrentDirectory = m_CurrentDirectory.Remove(0, 8);
					m_CurrentDirectory = m_CurrentDirectory.Replace("/", @"\");
				}
			}
			catch(Exception e)
			{
				// The failure is swallowed and the ToString result is discarded, so a caller gets
				// no signal and m_iTunesApp may stay null.
				e.ToString();
			}
		}

        /// <summary>
        /// The directory must be set first, because AcquireResourceStrings builds the resource file
        /// path from m_CurrentDirectory; the setter applies the same URL-to-path conversion as
        /// Initialize.
        /// </summary>
        public void InitResourceStrings(string curDir)
        {
            CurrentDirectory = curDir;
            AcquireResourceStrings();
        }

		/// <summary>
		/// Returns true only when both the preferences file under the local application data folder
		/// and iTunes.exe under Program Files exist.
		/// </summary>
		public bool IsITAvailable()
		{
			string commonDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
			commonDir += @"\Apple Computer\iTunes\itunes.pref";

			bool itPrefAvailable = System.IO.File.Exists(commonDir);

			string itInstDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
	
			string itAppPath = itInstDir + @"\iTunes\iTunes.exe";
	
			bool itAppAvailable = System.IO.File.Exists(itAppPath);
			
			if (itPrefAvailable && itAppAvailable ) 
			{  
				return true;
			}

			return false;
		}

		#endregion Construction

		#region Destruction

		/// <summary>
		/// Runs only if Dispose was not called, since Dispose suppresses finalization.
		/// </summary>
		~AxITunesWrapper()
		{
			Dispose(false);
		}

		#region IDisposable Members
		public void Dispose() 
		{   
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Drops the COM reference without releasing it; Close does the release before calling
		/// Dispose.
		/// </summary>
		protected virtual void Dispose(bool disposing) 
		{
			m_iTunesApp = null;
			m_Timer.Dispose();
		}
		#endregion IDisposable Members

		/// <summary>
		/// Quits iTunes only when QuitIT was set, then releases the COM object and disposes.
		/// </summary>
		public void Close()
		{
			if (QuitIT)
			{
				Quit();
			}
			
			if (m_iTunesApp != null)
			{
				// ReleaseComObject returns the remaining reference count, so looping until it
				// reaches 0 drops every reference this process holds to the runtime callable
				// wrapper.
				try
				{
					while(Marshal.ReleaseComObject(m_iTunesApp) != 0) ;
				}
				catch(Exception e)
				{
					e.ToString();
				}
			}
			Dispose();
		}

		public void Quit()
		{
			if (m_iTunesApp != null)
			{
				m_iTunesApp.Quit();
			}
		}

		/// <summary>
		/// Like Play, Pause, PreviousTrack, NextTrack and Stop below, this does nothing when no
		/// iTunes object exists and swallows any COM exception.
		/// </summary>
		public void PlayFile(string filePath)
		{
			try
			{
				if (m_iTunesApp != null)
				{
					m_iTunesApp.PlayFile(filePath);
				}
			}
			catch (Exception e)
			{
				e.ToString();
			}
		}

		public void Play()
		{
			try
			{
				if (m_iTunesApp != null)
				{
					m_iTunesApp.Play();
				}
			}
			catch (Exception e)
			{
				e.ToString();
			}
		}

		public void Pause()
		{
			try
			{
				if (m_iTunesApp != null)
				{
					m_iTunesApp.Pause();
				}
			}
			catch (Exception e)
			{
				e.ToString();
			}
		}

		public void PreviousTrack()
		{
			try
			{
				if (m_iTunesApp != null)
				{
					m_iTunesApp.PreviousTrack();
				}
			}
			catch (Exception e)
			{
				e.ToString();
			}
		}

		public void NextTrack()
		{
			try
			{
				if (m_iTunesApp != null)
				{
					m_iTunesApp.NextTrack();
				}
			}
			catch (Exception e)
			{
				e.ToString();
			}
		}

		public void Stop()
		{
			try
			{
				if (m_iTunesApp != null)
				{
					m_iTunesApp.Stop();
				}
			}
			catch (Exception e)
			{
				e.ToString();
			}
		}

		/// <summary>
		/// The four IDs identify a source, playlist, track and database entry, in the same order
		/// that PackageTrackInfoToObjectArray stores them; returns null on failure or with no app.
		/// </summary>
		public IITObject GetITObjectByID(int sourceid, int playlistid, int trackid, int trackdatabaseid)
		{
			IITObject objectPersistID = null;
			try
			{
				if (m_iTunesApp != null)
				{
					objectPersistID = m_iTunesApp.GetITObjectByID(sourceid, playlistid, trackid, trackdatabaseid);
				}
			}
			catch (Exception e)
			{
				e.ToString();
			}
			return objectPersistID;
		}

        public IITPlaylist CreatePlaylist(string playlistname)
        {
            try
            {
                if (m_iTunesApp != null)
                {
                    return m_iTunesApp.CreatePlaylist(playlistname);
                }
            }
            catch (Exception e)
            {
                e.ToString();
            }
            return null;
        }

		/// <summary>
		/// The COM method takes the track by ref as a variant, so it is boxed into an object local
		/// first.
		/// </summary>
		public IITConvertOperationStatus ConvertTrack2(IITTrack track)
		{
			try
			{
				if (m_iTunesApp != null)
				{
					object iitTrack = track;
					return m_iTunesApp.ConvertTrack2(ref iitTrack);
				}
			}
			catch (Exception e)
			{
				e.ToString();
			}
			return null;

		}

        public iTunesLib.IITConvertOperationStatus ConvertTracks2(iTunesLib.IITTrackCollection tracks)
        {
			try
			{
				if (m_iTunesApp != null)
				{
					object iitTrackcoll = tracks;
					return m_iTunesApp.ConvertTracks2(ref iitTrackcoll);
				}
			}
			catch (Exception e)
			{
				e.ToString();
			}
			return null;

        }

		/// <summary>
		/// Loads the string resource nStringID from the named library; if the library cannot be
		/// loaded, an empty string is returned.
		/// </summary>
		public string GetSystemString(string strLib, uint nStringID)
		{
			StringBuilder sb = new StringBuilder(255);
			IntPtr hDllInst = LoadLibrary(strLib);
			if (hDllInst.ToInt32() != 0)
			{
				LoadString(hDllInst, nStringID, sb, sb.Capacity+1);
				FreeLibrary(hDllInst);
			}

			return sb.ToString();
		}

		/// <summary>
		/// IDs are matched after removing spaces and uppercasing, the same normalization
		/// AcquireResourceStrings applies to keys, so "play list" finds key PLAYLIST; a miss
		/// returns "Missing ID:" plus the ID as given.
		/// </summary>
		public string GetResourceString(string ID)
		{
			string trimID = ID.Replace(" ", "").ToUpper();
			string strMissingID = "Missing ID:" + ID;
			if(strings.Contains(trimID))
			{
				return (String)strings[trimID];
			}
			else
				return strMissingID;
		}

		/// <summary>
		/// Returns a path to an image for the track: the saved cover art when it can be written,
		/// otherwise a bundled relative image path chosen by track kind.
		/// </summary>
		public string CreateTrackArtwork(iTunesLib.IITTrack track)
		{
			string artworkfilepath = "";

			// Read outside the try, so a null track or a COM failure here reaches the caller.
			if ( track.Kind == ITTrackKind.ITTrackKindCD )
			{
				artworkfilepath = @"Images/cd.jpg";
			}
			else
			{
				artworkfilepath = @"Images/Itunes_icon-lg.jpg";
			}

			string artworkdirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\MellaDor\musicart\";

			if (Directory.Exists(artworkdirectory) == false)
			{
				Directory.CreateDirectory(artworkdirectory);
			}

			// The cache file is named by the track's database ID, e.g. ID 4521 gives
			// musicart\4521, and the format switch adds the extension.
			string strTrackArtworkFilepath = artworkdirectory + Convert.ToString(track.TrackDatabaseID);
			try
			{
				if (m_iTunesApp != null)
				{
					IITArtworkCollection artworkColl = track.Artwork;
					if ( artworkColl != null && artworkColl.Count > 0 )
					{
						// iTunes collections are indexed from 1, so this is the first artwork
						// item.
						IITArtwork artwork = artworkColl[1];
						
						bool bOKtoSave = true;
						// Only JPEG, PNG and BMP are saved; any other format leaves the fallback
						// image path in place.
						switch (artwork.Format)
						{
							case ITArtworkFormat.ITArtworkFormatUnknown:
								bOKtoSave = false;
								break;
							case ITArtworkFormat.ITArtworkFormatJPEG:
								strTrackArtworkFilepath += ".jpg";
								break;
							case ITArtworkFormat.ITArtworkFormatPNG:
								strTrackArtworkFilepath += ".png";
								break;
							case ITArtworkFormat.ITArtworkFormatBMP:
								strTrackArtworkFilepath += ".bmp";
								break;
							default:
								bOKtoSave = false;
								break;
						}

						if (artwork != null)
						{
							if (bOKtoSave)
							{
								artwork.SaveArtworkToFile(strTrackArtworkFilepath);
								artworkfilepath = strTrackArtworkFilepath;
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				e.ToString();
			}
			return artworkfilepath;
		}

		/// <summary>
		/// Restarts the position updates after m_Timer_Tick stopped the timer.
		/// </summary>
		public void StartTrackTimer()
		{
			m_Timer.Start();
		}

		/// <summary>
		/// Pauses or resumes the tick without touching the player.
		/// </summary>
		public void ContinueTrackTimer(bool bContinue)
		{
			if (bContinue)
				m_Timer.Start();
			else
				m_Timer.Stop();
		}

		/// <summary>
		/// Returns null when the settings key does not exist; values keep their registry type, so
		/// callers cast as needed.
		/// </summary>
		public object GetAppCfg(string strKey)
		{
			using (RegistryKey rkApp = Registry.CurrentUser.OpenSubKey(@"Software\MellaDor\DigitalMusic\CPC\Music10ft"))
			{
				if (rkApp != null)
				{
					object keyVal = rkApp.GetValue(strKey);

					rkApp.Close();
					return keyVal;
				}
			}
			return null;
		}

		/// <summary>
		/// CreateSubKey opens or creates the key; a null value writes nothing.
		/// </summary>
		public void SetAppCfgString(string strKey, string strVal)
		{
			using (RegistryKey rkApp = Registry.CurrentUser.CreateSubKey(@"Software\MellaDor\DigitalMusic\CPC\Music10ft"))
			{
				if (rkApp != null)
				{
					if(strVal != null)
						rkApp.SetValue(strKey, strVal);
					rkApp.Close();
				}
			}
		}

		/// <summary>
		/// Stores the value as a registry DWORD.
		/// </summary>
		public void SetAppCfgInt(string strKey, int nVal)
		{
			using (RegistryKey rkApp = Registry.CurrentUser.CreateSubKey(@"Software\MellaDor\DigitalMusic\CPC\Music10ft"))
			{
				if (rkApp != null)
				{
					rkApp.SetValue(strKey, nVal);
					rkApp.Close();
				}
			}
		}

		public bool FileExists(string filepath)
		{
			try
			{
				return(System.IO.File.Exists(filepath));
			}
			catch(Exception e)
			{
				e.ToString();
				return false;
			}
		}

		/// <summary>
		/// Names are process names without the .exe extension; any exception from Kill propagates,
		/// since nothing here catches it.
		/// </summary>
		private void KillAll(string strProcess)
	    {
			Process[] processes = Process.GetProcessesByName(strProcess);            
			foreach(Process process in processes)
			{
				process.Kill();
			}
		}

		/// <summary>
		/// Force-terminates every process with these names, for all instances and with no prompt.
		/// </summary>
		public void CleanupHungComponents()
		{
			KillAll("wmplayer");
			KillAll("hpitsrvr");
			KillAll("itunes");
		}

		/// <summary>
		/// A Running value of 1 means not disabled; any other value or a missing value means
		/// disabled. A missing key makes GetValue throw, which is caught and yields false.
		/// </summary>
		private bool IsHPTunesPluginDisabled()
		{
			try
			{
				RegistryKey rkActivePlugin = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\MediaPlayer\UIPlugins\{2C5FD589-8320-45B9-8A33-39FFB37250D5}"); 
				object activePlugin = rkActivePlugin.GetValue("Running");
				rkActivePlugin.Close();
				if (activePlugin != null)
				{
					if ((int)activePlugin == 1)
					{
						return false;
					}
					else
					{
						return true;
					}
				}
				else
				{
					return true;
				}
			}
			catch(Exception e)
			{
				e.ToString();
				return false;
			}
		}

		/// <summary>
		/// The first subkey that holds a "32" value decides: 0 returns true, any other number
		/// defers to IsHPTunesPluginDisabled.
		/// </summary>
		private bool Found32Value(string[] regWMPHealthSubkeys, RegistryKey regWMPHealth)
		{
			bool bVal32 = true;

			foreach (string regKeySubName in regWMPHealthSubkeys)
			{
				RegistryKey regKeySub = regWMPHealth.OpenSubKey(regKeySubName);
				if(regKeySub.GetValue("32")!= null)
				{
					bVal32 = false;
					if ((int)regKeySub.GetValue("32") == 0)
					{
						regKeySub.Close();
						return true;
					}
					else
					{
						regKeySub.Close();
						return IsHPTunesPluginDisabled();
					}
				}				
				regKeySub.Close();
			}
			// Reached only when no subkey has a "32" value, so bVal32 is still true and the result
			// is false.
			return !bVal32;
		}


		/// <summary>
		/// With the player running, only the Health subkeys are consulted and an empty set means
		/// not disabled. With it not running, an empty set falls back to the plugin's Running flag;
		/// otherwise Found32Value decides.
		/// </summary>
		public bool IsPluginDisabled()
		{
			RegistryKey regWMPHealth = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\MediaPlayer\Health");
			String[] regWMPHealthSubkeys = (regWMPHealth != null) ? regWMPHealth.GetSubKeyNames() : new String[0];

			//Are we processing an active player
			Process[] processes = Process.GetProcessesByName("wmplayer");   
			if (processes.Length > 0)
			{
				if (regWMPHealthSubkeys.Length> 0)
				{
									
					if (Found32Value(regWMPHealthSubkeys, regWMPHealth))
					{
						regWMPHealth.Close();
						return true; //if any 32 value is 0, it is disabled
					}
					else
					{
						regWMPHealth.Close();
						return false;
					}						
				}
				else
				{	
					if (regWMPHealth != null) regWMPHealth.Close();
					return false;
				}					
			}
			else
			{
				if (regWMPHealthSubkeys.Length == 0)
				{
					if (regWMPHealth != null) regWMPHealth.Close();
					if (IsHPTunesPluginDisabled()) //the subkeys are deleted when a user uses "clear histroy". Check the location used by the other key
					{
						return true; 
					}
					else
					{
						return false;
					}
				}	

				if (Found32Value(regWMPHealthSubkeys, regWMPHealth))
				{
					regWMPHealth.Close();
					return true; //if any 32 value is 0, it is disabled
				}
				regWMPHealth.Close();
				return false;
			}
		}

		/// <summary>
		/// The three checks are OR-ed: any plugin subkey, a UniqueID value, or
		/// AcceptedPrivacyStatement equal to 1 makes the result true.
		/// </summary>
		public bool IsMediaPlayerSetupComplete()
		{
			bool bVal = false;

			//Has the user clicked the "express"button  on the installation page
			RegistryKey regUIPlugins = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\MediaPlayer\UIPlugins");
			if (regUIPlugins != null)
			{
				String[] regWMPUIPLuginSubkeyNames = regUIPlugins.GetSubKeyNames();
				if(regWMPUIPLuginSubkeyNames.Length > 0)
				{
					bVal = true;
				}
			}

			//Have we created the guid yet
			RegistryKey regGUID = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows Media\WMSDK\General");
			if (regGUID != null)
			{
				object uniqueIDValue = regGUID.GetValue("UniqueID");
				if (uniqueIDValue != null)
				{
					bVal = true;
				}
			}

			//Has the user accepted the privacy statement yet
			RegistryKey regPrivacy = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\MediaPlayer\Preferences");
			if (regPrivacy != null)
			{
				object acceptedValue = regPrivacy.GetValue("AcceptedPrivacyStatement");
				if(acceptedValue != null)
				{
					if ((int)acceptedValue == 1)
					{
						bVal = true;
					}
				}
			}

			if (regUIPlugins != null)
				regUIPlugins.Close();
			if (regGUID != null)
				regGUID.Close();
			if (regPrivacy != null)
				regPrivacy.Close();

			return bVal;
		}

		/// <summary>
		/// Returns "" if the Desktop key is missing and null if the value is missing.
		/// </summary>
		private string GetScreenSaverSetting()
		{
			string strVal = "";
			using (RegistryKey rkAppDesktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
			{
				if (rkAppDesktop != null)
				{
					strVal = (string)rkAppDesktop.GetValue(SCREEN_SAVE_ACTIVE);
					rkAppDesktop.Close();
				}
			}
			return strVal;
		}

		private void SetScreenSaverSetting(string sVal)
		{
			using (RegistryKey rkAppDesktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true))
			{
				if (rkAppDesktop != null)
				{
					rkAppDesktop.SetValue(SCREEN_SAVE_ACTIVE, sVal);
					rkAppDesktop.Close();
				}
			}
		}

		public void StoreScreenSaver()
		{
			_screenSaveActiveStored = GetScreenSaverSetting();
		}

		/// <summary>
		/// Writes "0" to ScreenSaveActive when the tweak setting is "1", otherwise "1"; the earlier
		/// value is only kept if StoreScreenSaver or the constructor captured it.
		/// </summary>
		public void SuppressScreenSaver()
		{
			if ((string)GetAppCfg(SCREEN_SAVER_TWEAK) == "1")
				SetScreenSaverSetting("0");
			else
				SetScreenSaverSetting("1");
		}

		public void RestoreScreenSaver()
		{
			SetScreenSaverSetting(_screenSaveActiveStored);
		}


		/// <summary>
		/// Reads and writes the tweak flag that SuppressScreenSaver checks against "1".
		/// </summary>
		public String ScreenSaverTweak
		{
			get
			{
				return (string)GetAppCfg(SCREEN_SAVER_TWEAK);
			}

			set
			{
				SetAppCfgString(SCREEN_SAVER_TWEAK, value);
			}
		}



		/// <summary>
		/// This and the following COM pass-through properties return null, false or -1 when there
		/// is no iTunes object or the call throws.
		/// </summary>
		public IITEncoderCollection Encoders
		{
			get
			{
				try
				{
					if (m_iTunesApp != null)
					{
						return m_iTunesApp.Encoders;
					}
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return null;
			}
		}

		public IITEncoder CurrentEncoder
		{
			get
			{
				try
				{
					if (m_iTunesApp != null)
					{
						return m_iTunesApp.CurrentEncoder;
					}
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return null;
			}

			set
			{
				try
				{
					if (m_iTunesApp != null)
					{
						m_iTunesApp.CurrentEncoder = value;
					}
				}
				catch  (Exception e)
				{
					e.ToString();
				}
			}

		}

		/// <summary>
		/// Position in seconds within the current track, as consumed by m_Timer_Tick; -1 means
		/// unavailable.
		/// </summary>
		public int PlayerPosition
		{
			get
			{
				try
				{
					if (m_iTunesApp != null)
					{
						return m_iTunesApp.PlayerPosition;
					} 
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return -1;
			}
		}

		/// <summary>
		/// The player-state enum is returned as its integer value so late-bound clients can compare
		/// numbers; -1 means unavailable.
		/// </summary>
		public int PlayerState
		{
			get
			{
				try
				{
					if (m_iTunesApp != null)
					{
						return (int)m_iTunesApp.PlayerState;
					}
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return -1;
			}
		}

		public IITLibraryPlaylist LibraryPlaylist
		{
			get
			{
				try
				{
					if (m_iTunesApp != null)
					{
						return m_iTunesApp.LibraryPlaylist;
					}
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return null;
			}
		}

		public IITSource LibrarySource
		{
			get
			{
				try
				{
					if (m_iTunesApp != null)
					{
						return m_iTunesApp.LibrarySource;
					}
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return null;
			}
		}

		public IITSourceCollection Sources
		{
			get
			{
				try
				{
					if (m_iTunesApp != null)
					{
						return m_iTunesApp.Sources;
					}
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return null;
			}
		}

		public IITPlaylist CurrentPlaylist
		{
			get
			{
				try
				{
					if (m_iTunesApp != null)
					{
						return m_iTunesApp.CurrentPlaylist;
					}
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return null;
			}
		}

		public IITTrack CurrentTrack
		{
			get
			{
				try
				{
					if (m_iTunesApp != null)
					{
						return m_iTunesApp.CurrentTrack;
					}
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return null;
			}
		}

		public bool ForceToForegroundOnDialog
		{
			get 
			{
				try
				{
					if (m_iTunesApp != null)
					{
						return m_iTunesApp.ForceToForegroundOnDialog;
					}
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return false;
			}
			
			set 
			{
				try
				{
					if (m_iTunesApp != null)
					{
						m_iTunesApp.ForceToForegroundOnDialog = value;
					}
				}
				catch (Exception e)
				{
					e.ToString();
				}
			}
		}

		/// <summary>
		/// Checked by Close to decide whether iTunes itself is shut down.
		/// </summary>
		public bool QuitIT
		{
			get 
			{
				return m_bQuit;
			}
			
			set 
			{
				m_bQuit = value;
			}
		}

		public IITBrowserWindow BrowserWindow
		{
			get 
			{
				try
				{
					if (m_iTunesApp != null)
					{
						return m_iTunesApp.BrowserWindow;
					}
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return null;
			}
		}

		/// <summary>
		/// Built once by CollectTrackInfo and reused afterwards; a fresh array copy is returned
		/// each time. It returns null when the genre list is empty, as Artists and Genres do.
		/// </summary>
		public object[] Albums
		{
			get
			{
				try
				{
					if (m_iTunesApp != null)
					{
						if (m_AlbumsList == null) 
						{
							CollectTrackInfo();
						}
						if(m_GenreList.Count > 0)
						{
							object[] albumList = new object[m_AlbumsList.Count];
							m_AlbumsList.CopyTo(albumList);

							return albumList;
						}
					} 
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return null;
			}
		}

		public object[] Artists
		{
			get
			{
				try
				{
					if (m_iTunesApp != null)
					{
						if (m_ArtistList == null) 
						{
							CollectTrackInfo();
						}
						if(m_GenreList.Count > 0)
						{
							object[] artistList = new object[m_ArtistList.Count];
							m_ArtistList.CopyTo(artistList);

							return artistList;
						}
					} 
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return null;
			}
		}

		public object[] Genres
		{
			get
			{
				try
				{
					if (m_iTunesApp != null)
					{
						if (m_GenreList == null) 
						{
							CollectTrackInfo();
						}
						if(m_GenreList.Count > 0)
						{
							object[] genreList = new object[m_GenreList.Count];
							m_GenreList.CopyTo(genreList);

							return genreList;
						}
					} 
				}
				catch (Exception e)
				{
					e.ToString();
				}
				return null;
			}
		}

		#region IObjectSafety Members

		/// <summary>
		/// Both IObjectSafety methods return 0 and leave their out parameters as the caller passed
		/// them.
		/// </summary>
		public Int32 GetInterfaceSafetyOptions(ref Guid riid, ref Int32 pdwSupportedOptions, 
			ref Int32 pdwEnabledOptions)
		{
			
			return 0;
		}

		public Int32 SetInterfaceSafetyOptions(ref Guid riid, Int32 dwOptionSetMask, Int32 dwEnabledOptions)
		{
			
			return 0;
		}

		#endregion IObjectSafety Members
		#endregion Destruction

		#region PrivateMembers and Functions
		private iTunesAppClass m_iTunesApp	= null;
		private ArrayList m_AlbumsList	= null;
		private ArrayList m_ArtistList	= null;
		private ArrayList m_GenreList	= null;
		private ArrayList m_TrackDatabaseList = null;
        private bool m_bQuit = false;


		/// <summary>
		/// Localized strings keyed by uppercase IDs with spaces removed, filled by
		/// AcquireResourceStrings and read by GetResourceString.
		/// </summary>
		private IDictionary strings = new Hashtable();
		private String m_CurrentDirectory = "";
		public String CurrentDirectory
		{
			get
			{
				return m_CurrentDirectory;
			}

			// Expects a file URL: everything after the last slash is dropped, then the first 8
			// characters, and slashes become backslashes; a value shorter than 8 characters up to
			// its last slash throws.
			set
			{
				int i=value.LastIndexOf("/");
				m_CurrentDirectory = value.Substring(0, i+1);
				m_CurrentDirectory = m_CurrentDirectory.Remove(0, 8);
				m_CurrentDirectory = m_CurrentDirectory.Replace("/", @"\");
			}
		}

		[DllImport("KERNEL32.DLL", EntryPoint="GetPrivateProfileString", CharSet = CharSet.Auto)]
		private static extern int GetPrivateProfileString(
			String strSection,
			String strKeyName,
			String strDef,
			StringBuilder retVal,
			int nSize,
			String filepath);

		[DllImport("kernel32.dll")]
		private static extern IntPtr LoadLibrary(String lpFileName);

		[DllImport("kernel32.dll")]
		private static extern bool FreeLibrary(IntPtr hModule); 

		[DllImport("user32.dll")]
		private static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);

		/// <summary>
		/// Raised once per timer tick with the formatted position, e.g. "0:03:07".
		/// </summary>
		public event ElapsedTimeEventHandler ElapsedTime;

		protected void OnElapsedTime(string elapsedTime)
		{
			if (ElapsedTime != null)
			{
				ElapsedTime(elapsedTime);
			}
		}

		/// <summary>
		/// Rebuilds the album, artist and genre lists from every library track, keeping one entry
		/// per value regardless of case, then sorts each list.
		/// </summary>
		private void CollectTrackInfo()
		{
			if (m_iTunesApp != null)
			{
				if (m_AlbumsList != null) 
				{
					m_AlbumsList.Clear();
					m_AlbumsList = null;
				}

				if (m_ArtistList != null)
				{
					m_ArtistList.Clear();
					m_ArtistList = null;
				}

				if (m_GenreList != null)
				{
					m_GenreList.Clear();
					m_GenreList = null;
				}

				if (m_TrackDatabaseList != null)
				{
					m_TrackDatabaseList.Clear();
					m_TrackDatabaseList = null;
				}

				m_AlbumsList = new ArrayList();
				m_ArtistList = new ArrayList();
				m_GenreList = new ArrayList();

				// Tracks are indexed from 1 to Count inclusive; the collection is fetched through
				// COM again on every iteration.
				for (int tracknum = 1; tracknum <= m_iTunesApp.LibraryPlaylist.Tracks.Count; tracknum++)
				{
					IITTrack tempTrack = m_iTunesApp.LibraryPlaylist.Tracks[tracknum];

					if (!Contains(m_AlbumsList, tempTrack.Album))
					{
						m_AlbumsList.Add(tempTrack.Album);
					}

					if (!Contains(m_ArtistList, tempTrack.Artist))
					{
						m_ArtistList.Add(tempTrack.Artist);
					}

					if (!Contains(m_GenreList, tempTrack.Genre))
					{
						m_GenreList.Add(tempTrack.Genre);
					}
				}

				m_AlbumsList.Sort();
				m_ArtistList.Sort();
				m_GenreList.Sort();
			}
		}

		/// <summary>
		/// Formats seconds as h:mm:ss, padding minutes and seconds to two digits. For 3725: hours
		/// 1, remainder 125, minutes 2, seconds 5, giving "1:02:05"; 75 gives "0:01:15"; 5 gives
		/// "0:00:05".
		/// </summary>
		private string GetFormattedElapsedTimeFromSeconds(double Seconds)
		{
			string strVal = "";
			//seconds
			if (Seconds > 59)
			{
				//minutes?
				
				if (Seconds > 3599)
				{
					//hours?
					double hours = Math.Floor(Seconds/3600);
					double seconds = Seconds - (hours * 3600);

					if (seconds > 59)
					{
						double minutes = Math.Floor((seconds/60));
						seconds = seconds - (minutes * 60);

						if (minutes < 10)
						{
							strVal = hours + ":0" + minutes;
							if (seconds < 10)
							{
								strVal += ":0" + seconds;
							}
							else
							{
								strVal += ":" + seconds;
							}
						}
						else
						{
							strVal = hours + ":" + minutes;
							if (seconds < 10)
							{
								strVal += ":0" + seconds;
							}
							else
							{
								strVal += ":" + seconds;
							}
						}
					}
					else if (seconds < 10)
					{
						strVal =  hours + ":00:0" + seconds; 
					}
					else
					{
						strVal =  hours + ":00:" + seconds; 
					}   

				}
				else
				{
					double minutes = Math.Floor((Seconds/60));
					double seconds = Seconds - (minutes * 60);
					
					if (minutes < 10)
					{
						strVal = "0:0" + minutes;
						if (seconds < 10)
						{
							strVal += ":0" + seconds;
						}
						else
						{
							strVal += ":" + seconds;
						}
					}
					else
					{
						strVal = "0:" + minutes;
						if (seconds < 10)
						{
							strVal += ":0" + seconds;
						}
						else
						{
							strVal += ":" + seconds;
						}
					}   
				}
			}
			else if (Seconds < 10)
			{
				strVal = "0:00:0" + Seconds;
			}
			else
			{
				strVal = "0:00:" + Seconds;
			}
  
			return strVal;
		}

		/// <summary>
		/// Pushes the formatted position to listeners each second and stops the timer once there is
		/// no app, no current track, or a COM error; StartTrackTimer must be called to resume.
		/// </summary>
		private void m_Timer_Tick(object sender, EventArgs e)
		{
			try
			{
				if (m_iTunesApp != null && m_iTunesApp.CurrentTrack != null)
				{
					int elapsedTime = m_iTunesApp.PlayerPosition;
					
					string formattedTime = GetFormattedElapsedTimeFromSeconds(elapsedTime);
					OnElapsedTime(formattedTime);
				}
				else
				{
 					m_Timer.Stop();
				}
			}
			catch (Exception timer_error)
			{
				timer_error.ToString();
				m_Timer.Stop();
			}
		}

		/// <summary>
		/// English cultures map to section "default", zh-CN to "ZH_CN", and any other culture to
		/// its language code, e.g. fr-FR gives "FR" and zh-TW gives "ZH".
		/// </summary>
		string GetLangAbbreviation()
		{
			String strLang = GetLangCountryInfo();
			string strAbrev = "default";

			strLang = strLang.ToUpper();

			if (string.Compare("EN", _strLang, true) == 0)
			{
				strAbrev = @"default";
			}
			else if (string.Compare(strLang, "ZH_CN", true) == 0)
			{
				strAbrev = strLang;
			}
			else
			{
				strAbrev = _strLang;
			}

			return strAbrev;
		}

		/// <summary>
		/// Turns the culture name, e.g. "en-US", into "EN_US" and updates _strLang and _strCountry;
		/// a culture name with no hyphen leaves Split with one element, so index 1 throws.
		/// </summary>
		string GetLangCountryInfo()
		{
			string myLangCountry = Thread.CurrentThread.CurrentCulture.Name.ToUpper();
			myLangCountry = myLangCountry.Replace("-", "_");


			_strLang = myLangCountry.Split('_')[0];
			_strCountry = myLangCountry.Split('_')[1];

			_strLangCountry = _strLang + "_" +  _strCountry;
  

			return _strLangCountry;
		}

		/// <summary>
		/// Parses res.gstr as INI-style text: [section] headers, key=value lines, and ';' or '#'
		/// comment lines. Lines of 2 characters or fewer are skipped, and later duplicate keys
		/// overwrite earlier ones.
		/// </summary>
		private void AcquireResourceStrings()
		{
			string strSection = "default";
  
			string resPath = m_CurrentDirectory;  
			resPath += @"res.gstr";

			strSection = GetLangAbbreviation();

			if (File.Exists(resPath))
			{
				TextReader textReader = new FileInfo(resPath).OpenText();

				String linebuf;
				string strCurSect = "";
				bool bInRightSection = false;

				int secNum = 0;
				// At most two passes: the language section first, then "default" if that section
				// was never found.
				while ((bInRightSection == false) && (secNum < 2))
				{
					while((linebuf = textReader.ReadLine()) != null) 
					{	
						linebuf = linebuf.Trim();
						if (linebuf.Length > 2)
						{
							if (linebuf[0] == '[')
							{
								// Reaching the next header after the wanted section ends the read,
								// so only that one section is loaded.
								if(bInRightSection) break;

								int p = linebuf.IndexOf(']');
								if (p > -1)
								{
									strCurSect = linebuf.Substring(1, p-1).Trim().ToUpper();
								}

								bInRightSection = false;

								if (string.Compare(strCurSect, strSection, true) == 0)
								{
									bInRightSection = true;
								}

							}
							else if ((bInRightSection) && linebuf[0] != ';' && linebuf[0] != '#') 
							{
								int p = linebuf.IndexOf('=');
								if (p > -1)
								{
									string strKey = linebuf.Substring(0, p).Trim().Replace(" ","").ToUpper();
									string strVal = linebuf.Substring(p+1).Trim();

									strings[strKey] = strVal;
								}
							}
						}
					}
					// The file is reopened so the second pass scans from the start for the default
					// section.
					if (bInRightSection == false)
					{
						strSection = @"default";
						secNum++;
						textReader.Close();
						textReader = new FileInfo(resPath).OpenText();
					}
				}
				textReader.Close();
			}
		}

		#endregion PrivateMembers and Functions

        #region IiTunesProxy Members

        /// <summary>
        /// Element order matches the parameter order of GetITObjectByID, so a client can pass these
        /// values back to fetch the same track.
        /// </summary>
        private object[] PackageTrackInfoToObjectArray(iTunesLib.IITTrack track)
        {
            object[] objectArray = new object[4];
            objectArray[0]	= track.sourceID;
            objectArray[1]	= track.playlistID;
            objectArray[2]	= track.trackID;
            objectArray[3]	= track.TrackDatabaseID;

            return objectArray;
        }	

		/// <summary>
		/// Linear, case-insensitive lookup, so "Rock" and "rock" count as one entry; two null
		/// values also compare equal.
		/// </summary>
		private bool Contains(ArrayList list, string val)
		{
			for (int i = 0; i < list.Count; i++)
			{
				string tempVal = (string)list[i];
				if (String.Compare(tempVal, val, true) == 0)
				{
					return true;
				}
			}
			return false;
		}
        #endregion
    }
}
