/*
 * Works out which version of a packaged application applies to this machine. It matches the local
 * OS code, service pack and user language against the Target entries of an XML profile, and it
 * also lists and removes offline package entries reported by the native RadePnaDLL library. The
 * static constructor classifies the local OS once. GetVersion then loads a profile from disk or
 * HTTP, takes the first matching Target's Ver, and stores the result per path. Offline entries are
 * keyed by the case-insensitive ustring. GetLocalVersion uses them to find local profiles, and
 * CleanupUnreferencedPackages uses them to delete entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Xml;
using Lanrora.Install.Env;
using Lanrora.Logger;
using Lanrora.Model;

namespace Lanrora.Streaming
{
	public static class RadeUtils
	{
		/// <summary>
		/// Members keep their implicit values, UNKNOWN=0 up to 2008_64_R2=12. Profiles give the OS
		/// as a decimal Enum that is compared with (int)LocalOSID, so reordering or inserting
		/// members changes which profile entries match.
		/// </summary>
		private enum RadeOSCode
		{
			TGTOS_UNKNOWN,
			TGTOS_WINDOWS_2000_PRO,
			TGTOS_WINDOWS_XP_PRO,
			TGTOS_WINDOWS_XP_PRO_64,
			TGTOS_WINDOWS_2003,
			TGTOS_WINDOWS_2003_64,
			TGTOS_WINDOWS_VISTA,
			TGTOS_WINDOWS_VISTA_64,
			TGTOS_WINDOWS_2008,
			TGTOS_WINDOWS_2008_64,
			TGTOS_WINDOWS_WIN7,
			TGTOS_WINDOWS_WIN7_64,
			TGTOS_WINDOWS_2008_64_R2
		}
		/// <summary>
		/// Refreshed on every uncached profile read, before any Target is matched. Language checks
		/// therefore use the language current at that read.
		/// </summary>
		private static uint UserLocalLanguageID;

		/// <summary>
		/// One bit per service pack: SP1 becomes 1, SP2 becomes 2, SP3 becomes 4. With no service
		/// pack the value is 0, and since mask &amp; 0 == 0, every ServicePacks mask then matches.
		/// </summary>
		private static readonly uint LocalOSServicePack_Encoded;

		private static readonly RadeOSCode LocalOSID;

        /// <summary>
        /// Keyed by profile path or URL. It also stores -1 results, and every uncached read
        /// overwrites its entry.
        /// </summary>
        private static readonly IDictionary<string, int> versionCache = new Dictionary<string, int>();

        static RadeUtils()
        {
            int sp;
            LocalOSID = GetLocalOSCode(out sp);
            // Shift binds looser than subtraction, so this is 1 << (sp - 1). For example, sp=3
            // gives 1 << 2 = 4.
            LocalOSServicePack_Encoded = (uint)(sp > 0 ? 1 << sp - 1 : 0);
            Tracer.Rade.Trace("Local OS ServicePack encoded={0}", LocalOSServicePack_Encoded);
        }

        /// <summary>
        /// Enumerates native offline status afresh on every call and always reads the profile
        /// uncached.
        /// </summary>
        internal static int GetLocalVersion(IResource resource)
        {
            var offlineInfo = GetOfflineAppData();
            return GetLocalVersion(resource, offlineInfo, false);
        }

	    /// <summary>
	    /// Returns 0 when offline data is unavailable or the rid has no entry. The lookup goes
	    /// through ustring, so rid case does not matter. Otherwise the result comes from
	    /// GetVersion: 0 if the folder holds no profile, -1 if the profile failed to load or
	    /// nothing matched.
	    /// </summary>
	    internal static int GetLocalVersion(IResource resource, Dictionary<ustring, OfflineAppData> offlineInfo, bool fromCache)
		{
            if (offlineInfo == null)
            {
                return 0;
            }

            using (Tracer.Rade.Block("GetLocalVersion {0}", resource))
		    {
				string rid = resource.RID;
				if (!offlineInfo.ContainsKey(new ustring(rid)))
				{
					Tracer.Rade.Trace("could not read version. Treat as not present (v=0)");
					return 0;
				}
				var v = GetVersion(GetProfilePath(offlineInfo[new ustring(rid)].LocalPackageFolder), fromCache);
                Tracer.Rade.Trace("return {0}", v);
			    return v;
            }
		}

		/// <summary>
		/// Prefers &lt;folder&gt;\&lt;last folder name&gt;.profile, so a package folder ending in
		/// App1 gives App1\App1.profile. Otherwise it takes the first file ending ".profile" in the
		/// order Directory.GetFiles returns them. It returns null if none is found or the folder
		/// can't be listed.
		/// </summary>
		private static string GetProfilePath(string packageFolder)
		{
			string profilePath = Path.Combine(packageFolder, Path.GetFileName(packageFolder) + ".profile");
			if (File.Exists(profilePath))
			{
				return profilePath;
			}
			string result = null;
			try
			{
				foreach (string file in Directory.GetFiles(packageFolder))
				{
					if (file.EndsWith(".profile"))
					{
						result = file;
						break;
					}
				}
			}
			catch (Exception e)
			{
				Tracer.Rade.Error(e, "GetProfilePath");
			}
			return result;
		}

		/// <summary>
		/// Any location starting with "http", including https, counts as web. The check is
		/// case-sensitive.
		/// </summary>
		internal static bool IsWebPackage(string remotePackageLocation)
		{
			return remotePackageLocation.StartsWith("http");
		}

		/// <summary>
		/// A null path means no profile and yields 0, not -1. The cache is only read when fromCache
		/// is true, but it is written on every uncached read, so a later cached call reuses that
		/// value.
		/// </summary>
		internal static int GetVersion(string profilePath, bool fromCache)
		{
		    using (Tracer.Rade.Block("GetVersion {0}", profilePath))
		    {
				if (profilePath == null)
				{
					return 0;
				}
				int version;
				if (!fromCache || !versionCache.TryGetValue(profilePath, out version))
				{
					version = GetVersionUncached(profilePath);
					versionCache[profilePath] = version;
				}
				return version;
			}
		}

		/// <summary>
		/// Returns -1 when the profile can't be loaded, when the local OS is unknown, or when no
		/// Target matches.
		/// </summary>
		private static int GetVersionUncached(string profilePath)
		{
			UserLocalLanguageID = OsUtils.GetUserDefaultLangID();
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				// With no resolver, DTDs and external entities named in the profile are not
				// fetched.
				xmlDocument.XmlResolver = null;
				try
				{
					if (IsWebPackage(profilePath))
					{
						var req = (HttpWebRequest)WebRequest.Create(profilePath);
                        Utils.UpdateUserAgent(req, false);
					    var response = (HttpWebResponse)req.GetResponse();
						try
						{
							// Any status other than 200 is turned into an exception, which the
							// catch below turns into -1.
							if (response.StatusCode != HttpStatusCode.OK)
							{
								throw new Exception("GetVersion: HTTP error: " + response.StatusCode);
							}
							xmlDocument.Load(response.GetResponseStream());
						}
						finally
						{
							// Runs even when Load throws, so the response is always released.
							response.Close();
						}
					}
					else
					{
						xmlDocument.Load(profilePath);
					}
				}
				catch (Exception e)
				{
					Tracer.Rade.Error(e, "Profile load failed for {0}", profilePath);
					return -1;
				}
				// UNKNOWN can't meet any Target, so matching is skipped.
				if (LocalOSID == RadeOSCode.TGTOS_UNKNOWN)
				{
					return -1;
				}
				// Targets are tried in document order, and the first one that fully matches
				// decides the version.
				foreach (XmlElement targetEl in xmlDocument.GetElementsByTagName("Target"))
				{
					int versionIfTargetMatches;
					if ((versionIfTargetMatches = GetVersionIfTargetMatches(targetEl)) != -1)
					{
						return versionIfTargetMatches;
					}
				}
			}
			catch (Exception e)
			{
				Tracer.Rade.Error(e, "GetVersion failed: Path: {0}", profilePath);
			}
			return -1;
		}

		/// <summary>
		/// A Target needs an OSes child holding OS elements with Enum (decimal) and ServicePacks
		/// (hex mask, optional 0x). It may carry Languages and needs Ver. Any failure gives -1.
		/// </summary>
		private static int GetVersionIfTargetMatches(XmlElement targetEl)
		{
			try
			{
				// A missing OSes element yields null. The loop then throws, and the outer catch
				// returns -1.
				XmlElement osesEl = GetChildByName(targetEl, "OSes");
				bool osMatches = false;
				foreach (XmlElement os in osesEl.GetElementsByTagName("OS"))
				{
					string osEnum = GetValueFromElement(os, "Enum");
					string servicePacks = GetValueFromElement(os, "ServicePacks");
					try
					{
						int osCode = int.Parse(osEnum);
						servicePacks = servicePacks.Trim();
						if (servicePacks.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
						{
							servicePacks = servicePacks.Substring(2);
						}
						// For example, "0x6" gives mask 6. SP2 (2) and SP3 (4) pass the check
						// below, while SP1 (1) fails because 6 & 1 is 0.
						uint servicePackMask = uint.Parse(servicePacks, System.Globalization.NumberStyles.HexNumber);
						if (osCode == (int)LocalOSID)
						{
							if ((servicePackMask & LocalOSServicePack_Encoded) == LocalOSServicePack_Encoded)
							{
								Tracer.Rade.Trace(TraceKind.Debug, "Found matching OS entry {0} sp {1}", osEnum, servicePacks);
								osMatches = true;
							}
							// Stops at the first OS entry with the local code even if its service
							// pack mask fails. Later entries with the same code are never checked.
							break;
						}
					}
					catch (Exception)
					{
						// Only this OS entry is skipped, for instance when ServicePacks is absent
						// and Trim is called on null.
						Tracer.Rade.Trace("failed to parse OSEnum value: {0} skip", osEnum);
					}
				}
				if (!osMatches)
				{
					return -1;
				}
				string languages = GetValueFromElement(targetEl, "Languages");
				// An absent or empty Languages element matches every user language.
				if (languages == null || languages == "")
				{
					Tracer.Rade.Trace(TraceKind.Debug, "single entry for all languages");
				}
				else
				{
					bool languageMatches = false;
					foreach (string value in languages.Split(','))
					{
						try
						{
							uint langId = uint.Parse(value, System.Globalization.NumberStyles.HexNumber);
						    // An entry with sublanguage 0 matches on primary language alone, so
						    // "9" matches both 0x0409 and 0x0809. Other entries must equal the
						    // user LANGID exactly, so "0409" matches only 0x0409.
						    if (SUBLANGID(langId) == 0U)
						    {
						        if (PRIMARYLANGID(langId) != PRIMARYLANGID(UserLocalLanguageID))
						        {
						            continue;
						        }
						        languageMatches = true;
						        Tracer.Rade.Trace(TraceKind.Debug, "Found matching lang entry {0}", langId);
						        break;
						    }
						    if (langId == UserLocalLanguageID)
						    {
						        Tracer.Rade.Trace(TraceKind.Debug, "Found matching lang entry {0}", langId);
						        languageMatches = true;
						        break;
						    }
						}
						catch (Exception e)
						{
							// A bad entry is logged and skipped, and the remaining entries are
							// still checked.
							Tracer.Rade.Error(e, "Error matching lang {0}", value);
						}
					}
					if (!languageMatches)
					{
						return -1;
					}
				}
				// A missing Ver gives -1. A non-integer Ver throws, and the catch below also
				// returns -1.
				string ver = GetValueFromElement(targetEl, "Ver");
				if (ver != null)
				{
					int version = int.Parse(ver);
					Tracer.Rade.Trace(TraceKind.Debug, "Version is {0}", version);
					return version;
				}
				return -1;
			}
			catch (Exception e)
			{
				Tracer.Rade.Error(e, "Error parsing rade target");
				return -1;
			}
		}

		/// <summary>
		/// Low 10 bits: 0x0409 gives 0x09.
		/// </summary>
		private static uint PRIMARYLANGID(uint langcode)
		{
			return langcode & 1023U;
		}

		/// <summary>
		/// Bits above the low 10: 0x0409 &gt;&gt; 10 gives 1.
		/// </summary>
		private static uint SUBLANGID(uint langcode)
		{
			return langcode >> 10;
		}

		/// <summary>
		/// Major 5 maps minor 0 to 2000, minor 2 to 2003 and any other minor to XP. Major 6 with
		/// minor 1 splits into Win7 or 2008 R2 by product type, and other 6.x minors map to Vista
		/// or 2008. Majors above 6 reuse the Vista/2008 codes. Majors below 5 give UNKNOWN, which
		/// makes every uncached version -1.
		/// </summary>
		private static RadeOSCode GetLocalOSCode(out int servicePack)
		{
		    bool isWorkstation;
		    OsUtils.GetExtendedOSInfo(out isWorkstation, out servicePack);
			bool is64Bit = OsUtils.Is64BitMachine();
			Tracer.Rade.Trace("LocalOS (Raw) OS = {0}:{1} isWS={2} sp={3} 64bit={4}", Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, isWorkstation, servicePack, is64Bit);
			RadeOSCode osCode;
			// Service pack and workstation flag come from OsUtils, while the version numbers come
			// from Environment.OSVersion.
			if (Environment.OSVersion.Version.Major == 5)
			{
				if (Environment.OSVersion.Version.Minor == 0)
				{
					osCode = RadeOSCode.TGTOS_WINDOWS_2000_PRO;
				}
				else if (Environment.OSVersion.Version.Minor == 2)
				{
					osCode = ((!is64Bit) ? RadeOSCode.TGTOS_WINDOWS_2003 : RadeOSCode.TGTOS_WINDOWS_2003_64);
				}
				else
				{
					osCode = ((!is64Bit) ? RadeOSCode.TGTOS_WINDOWS_XP_PRO : RadeOSCode.TGTOS_WINDOWS_XP_PRO_64);
				}
			}
			else if (Environment.OSVersion.Version.Major == 6)
			{
				if (Environment.OSVersion.Version.Minor == 1)
				{
					if (isWorkstation)
					{
						osCode = ((!is64Bit) ? RadeOSCode.TGTOS_WINDOWS_WIN7 : RadeOSCode.TGTOS_WINDOWS_WIN7_64);
					}
					else if (is64Bit)
					{
						osCode = RadeOSCode.TGTOS_WINDOWS_2008_64_R2;
					}
					else
					{
						Tracer.Rade.Error("Error determining OS version. Found 2008 R2 32bit. Treat as Win7");
						osCode = RadeOSCode.TGTOS_WINDOWS_WIN7;
					}
				}
				else if (isWorkstation)
				{
					osCode = ((!is64Bit) ? RadeOSCode.TGTOS_WINDOWS_VISTA : RadeOSCode.TGTOS_WINDOWS_VISTA_64);
				}
				else
				{
					osCode = ((!is64Bit) ? RadeOSCode.TGTOS_WINDOWS_2008 : RadeOSCode.TGTOS_WINDOWS_2008_64);
				}
			}
			else if (Environment.OSVersion.Version.Major > 6)
			{
				if (isWorkstation)
				{
					osCode = ((!is64Bit) ? RadeOSCode.TGTOS_WINDOWS_VISTA : RadeOSCode.TGTOS_WINDOWS_VISTA_64);
				}
				else
				{
					osCode = ((!is64Bit) ? RadeOSCode.TGTOS_WINDOWS_2008 : RadeOSCode.TGTOS_WINDOWS_2008_64);
				}
			}
			else
			{
				Log.Write(System.Diagnostics.EventLogEntryType.Warning, CommonResource.LogMsgFailedToDetermineOS);
				Tracer.Rade.Error("Failed to determine OS");
				osCode = RadeOSCode.TGTOS_UNKNOWN;
			}
			Tracer.Rade.Trace("LocalOS (Processed) OSCode = {0}", osCode);
			return osCode;
		}

		/// <summary>
		/// Follows the names one level per step, taking the first direct child element whose Name,
		/// prefix included, equals that name. It returns null as soon as a step finds nothing. With
		/// no names it returns e itself.
		/// </summary>
		private static XmlElement GetChildByName(XmlElement e, params string[] names)
		{
			int i = 0;
			while (i < names.Length)
			{
				bool found = false;
				for (XmlNode xmlNode = e.FirstChild; xmlNode != null; xmlNode = xmlNode.NextSibling)
				{
					XmlElement xmlElement = xmlNode as XmlElement;
					if (xmlElement != null && xmlElement.Name == names[i])
					{
						e = xmlElement;
						found = true;
						break;
					}
				}
				if (!found)
				{
					return null;
				}
				i++;
			}
			return e;
		}

		/// <summary>
		/// Returns the concatenated text of the found element and all its descendants, or null when
		/// the path is missing.
		/// </summary>
		private static string GetValueFromElement(XmlElement e, params string[] names)
		{
			e = GetChildByName(e, names);
			if (e == null)
			{
				return null;
			}
			return e.InnerText;
		}

        /// <summary>
        /// One record per native offline entry. Rid is built from the native browser-name string.
        /// </summary>
        internal class OfflineAppData
        {
            public ustring Rid;
            public int Percentage;
            public string LocalPackageFolder;
            public int LicenseDaysLeft;
            public int LicensePeriod;
            public string InitialApp;
            public string FriendlyName;
        }

		/// <summary>
		/// A nonzero native result gives an empty dictionary. The native buffer holds appCount
		/// records laid out back to back. Two Rids differing only in case make Add throw; the
		/// finally block still frees the buffer, and the exception propagates.
		/// </summary>
		internal static Dictionary<ustring, OfflineAppData> GetOfflineStatus()
		{
			IntPtr data;
			uint appCount;
			var result = new Dictionary<ustring, OfflineAppData>();
            if (RadePnaDLL.RadePNA_OfflineAppsEnum(out data, out appCount) == 0U)
		    {
		        var itemPointer = data;
		        try
		        {
		            for (int i = 0; i < appCount; i++)
		            {
		                var app = new RadePnaDLL.RADE_OFFLINE_APP();
		                // Strings are copied into managed strings here, so the record stays usable
		                // after the native buffer is freed below.
		                Marshal.PtrToStructure(itemPointer, app);
		                var item = new OfflineAppData
		                {
		                    Percentage = (int) app.dwDownloadPercent,
		                    Rid = new ustring(Marshal.PtrToStringUni(app.pszBrowserName)),
		                    LocalPackageFolder = Marshal.PtrToStringUni(app.pszPkgLocation),
		                    LicenseDaysLeft = (int) app.dwLicenseDaysLeft,
		                    LicensePeriod = (int) app.dwLicensePeriod,
		                    InitialApp = Marshal.PtrToStringUni(app.pszInitialApp),
		                    FriendlyName = Marshal.PtrToStringUni(app.pszFriendlyName)
		                };

		                result.Add(item.Rid, item);

		                // Advances by the marshaled record size, which must match the native
		                // stride.
		                itemPointer += Marshal.SizeOf(typeof (RadePnaDLL.RADE_OFFLINE_APP));
		            }
		        }
		        finally
		        {
		            RadePnaDLL.RadePNA_OfflineAppsFree(data, appCount);
		        }
		    }
		    return result;
		}

		public static string GetRemotePackageLocation(string RID)
		{
            return Installer.GetRadePackage(RID);
		}

        /// <summary>
        /// Re-enumerates native status on every call. A true result can still carry a null
        /// profileLocation when the package folder holds no profile.
        /// </summary>
        public static bool GetOfflineAppData(string RID, out string profileLocation, out string initialApp, out string friendlyName)
        {
            OfflineAppData entry;
            if (GetOfflineStatus().TryGetValue(new ustring(RID), out entry))
            {
                profileLocation = GetProfilePath(entry.LocalPackageFolder);
                initialApp = entry.InitialApp;
                friendlyName = entry.FriendlyName;
                return true;
            }
            profileLocation = null;
            initialApp = null;
            friendlyName = null;
            return false;
        }

		/// <summary>
		/// Swallows any enumeration failure and returns null. GetLocalVersion treats null as
		/// version 0.
		/// </summary>
		internal static Dictionary<ustring, OfflineAppData> GetOfflineAppData()
		{
			Dictionary<ustring, OfflineAppData> offlineHash = null;
			try
			{
				offlineHash = GetOfflineStatus();
			}
			catch
			{
				Tracer.Rade.Error("GetOfflineStatus failed");
			}
			return offlineHash;
		}

		/// <summary>
		/// Deletes an entry only if its Rid contains "@@", it matches a resource to keep, and that
		/// resource is not both an offline app and logically subscribed. Entries with no matching
		/// resource, or with a null resourcesToKeep, are kept. Any exception, including a null
		/// offlineData, ends the whole pass.
		/// </summary>
		internal static void CleanupUnreferencedPackages(IEnumerable<IResource> resourcesToKeep, Dictionary<ustring, OfflineAppData> offlineData)
		{
			try
			{
				foreach (var offlineAppData in offlineData.Values)
				{
					if (LanroraRadeEntry(offlineAppData))
					{
						bool foundResource = false;
						bool appIdMatch = false;
						if (resourcesToKeep != null)
						{
							foreach (IResource resource in resourcesToKeep)
							{
								// ustring.Equals(string) lowercases the RID first, so the match
								// ignores case.
								if (offlineAppData.Rid.Equals(resource.RID))
								{
									foundResource = true;
                                    if (IsOfflineRadeApp(resource) && SubscriptionStateUtils.IsLogicallySubscribed(resource.State))
									{
									    appIdMatch = true;
									}
									else
									{
										appIdMatch = false;
									}
									break;
								}
							}
						}
						if (!appIdMatch && foundResource)
						{
							Tracer.Rade.Trace(TraceKind.Debug, "RadeDeploy entry {0} safe to remove", offlineAppData.Rid);
							DeleteRadeApplication(offlineAppData);
						}
					}
				}
			}
			catch
			{
				Tracer.Rade.Error("UpdateJobs: Failed to talk to the streaming service");
			}
		}

        /// <summary>
        /// Entries without "@@" in their Rid are never considered for deletion.
        /// </summary>
        private static bool LanroraRadeEntry(OfflineAppData d)
		{
			return d.Rid.ToString().Contains("@@");
		}

        internal static bool IsOfflineRadeApp(IResource r)
        {
            return Installer.GetRadeDeployApp_ByReg(r.LocalRegistryKey);
        }

        internal static bool IsOfflineRadeApp_ByReg(string reg)
        {
            return Installer.GetRadeDeployApp_ByReg(reg);
        }

        private static void DeleteRadeApplication(OfflineAppData d)
		{
			try
			{
				// The Rid passed here is lowercase, because ustring stores only the lowercased
				// form.
				RadePnaDLL.RadePNA_OfflineAppDelete(d.Rid.ToString());
			}
			catch (Exception e)
			{
				Tracer.Rade.NetworkError(e, "Remove Rade app failed");
			}
		}

        /// <summary>
        /// Returns 0 when the rid has no package location or the share can't be connected.
        /// Otherwise it reads the remote profile with fromCache true, so repeated calls reuse the
        /// first result until ClearVersionCache.
        /// </summary>
        internal static int GetNetworkVersion(string rid, bool foreground)
        {
            using (Tracer.Rade.Block("GetNetworkVersion {0}", rid))
            {
                if (!ConnectToPackageShare(rid, foreground, false)) return 0;
                var packageLoc = GetRemotePackageLocation(rid);
                var v = GetVersion(packageLoc, true);
                Tracer.Rade.Trace("return version={0}", v);
                return v;
            }
        }

        /// <summary>
        /// Web packages need no share connection, so any http location is reported as reachable
        /// without contacting it.
        /// </summary>
        internal static bool ConnectToPackageShare(string rid, bool foreground, bool force)
        {
            string packageLocation = GetRemotePackageLocation(rid);
            if (String.IsNullOrEmpty(packageLocation))
            {
                return false;
            }
            if (IsWebPackage(packageLocation))
            {
                return true;
            }
            return NetworkShare.Connect(packageLocation, foreground, force);
        }

        /// <summary>
        /// Forces the next cached lookup for each path to read its profile again.
        /// </summary>
        internal static void ClearVersionCache()
        {
            versionCache.Clear();
        }
	}

    internal class ustring
    {
        private readonly string s;

        internal ustring(string s)
        {
            this.s = s.ToLowerInvariant();
        }

        public override Boolean Equals(Object obj)
        {
            if (obj is ustring)
            {
                return Equals((ustring)obj);
            }
            if (obj is String)
            {
                return Equals((String)obj);
            }
            return false;
        }

        public Boolean Equals(String other)
        {
            // Lowercases the other string before comparing, so plain strings such as resource.RID
            // can be compared without wrapping them.
            return other != null && other.ToLowerInvariant().Equals(s);
        }

        public Boolean Equals(ustring other)
        {
            return other != null && other.s == s;
        }

        public override int GetHashCode()
        {
            return s.GetHashCode();
        }

        public override string ToString()
        {
            return s;
        }
    }
}
