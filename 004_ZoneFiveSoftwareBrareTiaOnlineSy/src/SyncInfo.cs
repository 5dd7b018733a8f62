/*
 * Keeps the per-logbook state for syncing with the online service and stores it as UTF-8 XML in
 * the logbook's extension data under the plugin's Id. The public constructor merges any saved data
 * with fresh login details and refuses a logbook saved under a different uid. The static Load
 * rebuilds an instance from saved data alone and returns null when there is none. Callers record
 * deleted remote ids, cached metric values, diary texts and sync timestamps between passes. Save
 * writes them back in the layout LoadData reads, and LoadData logs parse errors instead of
 * throwing them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Data.Measurement;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service;
using static ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service.RemoteService;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
   /// <summary>
   /// Stores information for the online sync on a per-logbook basis.
   /// Will be stored in the logbook extension as xml data
   /// </summary>
   internal class SyncInfo
   {
      /// <summary>
      /// Written as the version attribute by every Save, whatever version was loaded.
      /// </summary>
      public static int CURRENT_VERSION = 3;
      private ILogbook logbook = null;
      /// <summary>
      /// Starts at CURRENT_VERSION and is replaced by the stored value in LoadData; Save never
      /// changes it, so Version reports the version of the data as it was loaded in this run.
      /// </summary>
      private int version = CURRENT_VERSION;
      /// <summary>
      /// After LoadData these hold the stored attributes, or empty strings where an attribute is
      /// missing, since GetAttribute returns an empty string then.
      /// </summary>
      private string uid = "";
      private string email = "";
      private string password = "";
      /// <summary>
      /// Never written by Save; it comes only from LoginInfo in the public constructor, so an
      /// instance built by Load has no cookie, and Logout clears it.
      /// </summary>
      private LoginCookie loginCookie;
      private bool readOnly;
      private string profilePhotoUrl;
      private string displayName = "";
      private Privacy defaultPrivacy;
      private DateTime? lastSyncDate = null;
      private DateTime? lastGearSyncDate = null;
      private DateTime? lastExpiredWarnDate = null;
      private DateTime? lastDiarySyncDate = null;
      private DateTime? lastDiaryPushDate = null;

      // runtime values
      private string taskText = "";
      /// <summary>
      /// TaskText and Progress live only for this run and are not saved, while errorText and
      /// signedIn are written as attributes by Save.
      /// </summary>
      private float progress = float.NaN;
      private string errorText = "";
      private bool signedIn = true;

      /// <summary>
      /// Used as sets of remote ids: the bool value is always true and only the keys are read,
      /// saved and returned.
      /// </summary>
      private IDictionary<long, bool> removedActivities = new Dictionary<long, bool>();
      private IDictionary<long, bool> removedEquipment = new Dictionary<long, bool>();

      /// <summary>
      /// The public constructor creates an empty list for each name in
      /// UserMetricService.AllMetrics, and ReadMetricNodes replaces the list for each of those
      /// names when saved data is read.
      /// </summary>
      private IDictionary<string, IList<MetricCacheEntry>> userMetricCache = 
         new Dictionary<string, IList<MetricCacheEntry>>();

      /// <summary>
      /// Keys are dates formatted "dd-MM-yyy" (two-digit day and month, year with at least three
      /// digits), the same format used by SetDiaryEntry and the constructor; values are the diary
      /// texts.
      /// </summary>
      private IDictionary<string, string> diaryEntries = new Dictionary<string, string>();

      /// <summary>
      /// Element and attribute names shared by Save and LoadData; renaming one makes data saved
      /// earlier unreadable for that field.
      /// </summary>
      private class xmlTags
      {
         public static string rootElement = "sync";
         public static string uid = "uid";
         public static string email = "email";
         public static string pw = "pw";
         public static string photo = "photo";
         public static string name = "name";
         public static string privacy = "privacy";
         public static string syncDate = "syncDate";
         public static string gearSyncDate = "gearSyncDate";
         public static string expireDate = "expireDate";
         public static string pushDate = "pushDate";
         public static string errorText = "errorText";
         public static string signedIn = "signedIn";
         public static string version = "version";
         public static string deletedActivities = "deletedActivities";
         public static string activity = "activity";
         public static string deletedGear = "deletedGear";
         public static string gear = "gear";
         public static string id = "id";
         public static string userMetrics = "userMetrics";
         public static string metric = "metric";
         public static string utc = "utc";
         public static string local = "local";
         public static string value = "value";
         public static string diaryInfo = "diaryInfo";
         public static string entry = "entry";
         public static string date = "date";
      }

      /// <summary>
      /// One cached metric value with both its UTC and local timestamps, written as three
      /// attributes by WriteUserMetrics and read back by ReadMetricNodes.
      /// </summary>
      public class MetricCacheEntry
      {
         public DateTime utc;
         public DateTime local;
         public float value;
         
         public MetricCacheEntry (DateTime utc, DateTime local, float value)
         {
            this.utc = utc;
            this.local = local;
            this.value = value;
         }
      }

      /// <summary>
      /// Any exception thrown here, including the account mismatch below, reaches the caller, since
      /// only LoadData catches errors.
      /// </summary>
      public SyncInfo (ILogbook logbook, LoginInfo loginInfo)
      {
         this.logbook = logbook;
         foreach (string m in UserMetricService.AllMetrics)
         {
            userMetricCache.Add (m, new List<MetricCacheEntry>());
         }
         
         // load extension data
         byte[] data = logbook.GetExtensionData (Plugin.Instance.Id);
         // Saved data is loaded before the login fields are applied, so the uid check sees the
         // stored uid and the login values then overwrite the stored account fields.
         if (data != null && data.Length > 0) 
            LoadData (data);

         // login account info
         if (uid != null && uid.Length > 0 && uid != loginInfo.Uid)
            throw new Exception ("This logbook is already connected to another account at braretia.mobi.");
         // Reaching this line means the stored uid was empty or matched the login's uid.
         uid = loginInfo.Uid;
         email = loginInfo.Email;
         password = loginInfo.Password;
         loginCookie = loginInfo.Cookie;
         readOnly = loginInfo.ReadOnly;
         // The saved photo URL is kept when the login has none; the display name prefers the full
         // name, then the username, and otherwise keeps the saved one.
         if (loginInfo.Picture != null)
            profilePhotoUrl = loginInfo.Picture;
         if (loginInfo.FullName != null && loginInfo.FullName.Length > 0)
            displayName = loginInfo.FullName;
         else if (loginInfo.Username != null)
            displayName = loginInfo.Username;
         defaultPrivacy = loginInfo.DefaultPrivacy;

         // load diary entries from logbook (unless saved ones were loaded)
         if (data == null || data.Length == 0)
         {
            // Only when nothing was saved is the diary cache seeded from the logbook's info
            // entries; empty texts are skipped and, if two dates give the same key, the first one
            // wins.
            diaryEntries = new Dictionary<string,string>();
            foreach (DateTime date in logbook.Athlete.InfoEntries.EntryDates)
            {
               string sdate = date.ToString ("dd-MM-yyy");
               string text = logbook.Athlete.InfoEntries.EntryForDate(date).DiaryText;
               if (text != null && text.Length > 0 && !diaryEntries.ContainsKey (sdate))
                  diaryEntries.Add (sdate, text);
            }
         }
         // Set to true even if LoadData read false. LoadedVersion is only set while it still holds
         // -1, so the first instance built in the run records the version it found.
         signedIn = true;
         
         // first time called?
         if (Synchronizer.Instance.LoadedVersion == -1)
            Synchronizer.Instance.LoadedVersion = version;
      }

      /// <summary>
      /// Returns null for a null logbook or empty extension data, so callers can tell a logbook
      /// with no sync settings apart from one with settings.
      /// </summary>
      public static SyncInfo Load (ILogbook logbook)
      {
         if (logbook == null)
            return null;
         
         // no data present?
         byte[] data = logbook.GetExtensionData (Plugin.Instance.Id);
         if (data == null || data.Length == 0)
            return null;

         // The private constructor only parses the data: no login merge, no account check and no
         // diary seeding from the logbook.
         return new SyncInfo (logbook, data);
      }
      
      /// <summary>
      /// Version number in xml data (used for update migrations)
      /// </summary>
      public int Version
      {
         get { return version; }
      }
      
      public string Uid
      {
         get { return uid; }
      }

      public string Email
      {
         get { return email; }
      }
      
      public string Password
      {
         get { return password; }
      }

      public LoginCookie LoginCookie
      {
         get { return loginCookie; }
      }

      public bool ReadOnlyAccess
      {
         get { return readOnly; }
      }

      public string ProfilePhotoUrl
      {
         get { return profilePhotoUrl; }
      }

      public string DisplayName
      {
         get { return displayName; }
      }

      public Privacy DefaultPrivacy
      {
         get { return defaultPrivacy; }
      }

      public DateTime? LastSyncDate
      {
         get { return lastSyncDate; }
         set { lastSyncDate = value; }
      }

      public DateTime? LastGearSyncDate
      {
         get { return lastGearSyncDate; }
         set { lastGearSyncDate = value; }
      }

      public DateTime? LastSubscriptionExpiredWarningDate
      {
         get { return lastExpiredWarnDate; }
         set { lastExpiredWarnDate = value; }
      }

      public DateTime? LastDiarySyncDate
      {
         get { return lastDiarySyncDate; }
         set { lastDiarySyncDate = value; }
      }

      public DateTime? LastDiaryPushDate
      {
         get { return lastDiaryPushDate; }
         set { lastDiaryPushDate = value; }
      }
      
      public string LastSyncDateText
      {
         get 
         {
            if (!lastSyncDate.HasValue)
               return ResourceLookup.UI_Text_LastSyncNever;
            // The date was read with Local mode in LoadData, so ToLocalTime leaves it unchanged in
            // that case.
            DateTime date = lastSyncDate.Value.ToLocalTime();            
            return date.ToShortDateString() + " - " + date.ToShortTimeString();
         }
      }

      /// <summary>
      /// Description of current sync task (UI)
      /// </summary>
      public string TaskText
      {
         get { return taskText; }
         set { taskText = value; }
      }
      
      /// <summary>
      /// Current progress value (UI)
      /// </summary>
      public float Progress
      {
         // NaN until a sync step sets a value.
         get { return progress; }
         set { progress = value; }
      }
      
      public string ErrorText
      {
         get { return errorText; }
         set { errorText = value; }
      }

      public bool SignedIn
      {
         get { return signedIn; }
         set { signedIn = value; }
      }

      /// <summary>
      /// Forget the stored online login session for this app run.
      /// </summary>
      public void Logout()
      {
         // The change is only in memory until Save runs, and Save then writes signedIn as false.
         loginCookie = null;
         signedIn = false;
      }
      
      /// <summary>
      /// Add activities to the deleted list (notes synced activities that will
      /// have to be deleted at the online site on the next sync pass).
      /// </summary>
      public void AddDeleted (IList<IActivity> activities)
      {
         // All changes to the deleted-id sets and the copies made from them lock on this instance.
         lock (this) 
         {
            foreach (IActivity activity in activities)
            {
               ActivitySyncInfo info = new ActivitySyncInfo (activity);
               // Activities whose remote id is zero are skipped, and an id already listed is not
               // added twice.
               if (info.RemoteId != 0 && !removedActivities.ContainsKey (info.RemoteId))
                  removedActivities.Add (info.RemoteId, true);
            }
         }
      }

      /// <summary>
      /// Remove an activity from the deleted list because it has been deleted
      /// at the site in the meantime already.
      /// </summary>
      public void RemoveDeletedActivity(long nid)
      {
         // Zero is never stored by AddDeleted, so there is nothing to remove for it.
         if (nid == 0)
            return;
         lock (this) 
         {
            if (removedActivities.ContainsKey (nid))
               removedActivities.Remove (nid);
         }
      }

      public IList<long> GetDeletedActivitiesList()
      {
         // The ids are copied under the lock, so the caller can walk the returned list while other
         // threads change the set.
         IList<long> list = new List<long>();
         lock (this)
         {
            foreach (long nid in removedActivities.Keys)
               list.Add (nid);
         }
         return list;
      }
      
      public void AddDeleted (IList<IEquipmentItem> items)
      {
         lock (this)
         {
            foreach (IEquipmentItem item in items)
            {
               EquipmentSyncInfo info = new EquipmentSyncInfo (item);
               // The same rule as for activities: a zero remote id or an id already listed is
               // skipped.
               if (info.RemoteId != 0 && !removedEquipment.ContainsKey (info.RemoteId))
                  removedEquipment.Add (info.RemoteId, true);
            }
         }
      }
      
      public void RemoveDeletedEquipment (long id)
      {
         if (id == 0)
            return;
         lock (this)
         {
            if (removedEquipment.ContainsKey (id))
               removedEquipment.Remove (id);
         }
      }
      
      public IList<long> GetDeletedEquipmentList()
      {
         IList<long> list = new List<long>();
         lock (this)
         {
            foreach (long nid in removedEquipment.Keys)
               list.Add (nid);
         }
         return list;
      }
      
      public IList<MetricCacheEntry> GetMetricCacheInfo (string metric)
      {
         // Returns the stored list itself, so changes to it alter the cache; for an unknown metric
         // a new list is returned but not stored, and it only enters the cache through
         // SetMetricCacheInfo.
         if (userMetricCache.ContainsKey (metric))
            return userMetricCache[metric];
         return new List<MetricCacheEntry>();
      }
      
      public void SetMetricCacheInfo (string metric, IList<MetricCacheEntry> cache)
      {
         // Adds the metric if missing or replaces its list; unlike the deleted-id sets, this takes
         // no lock.
         userMetricCache[metric] = cache;         
      }
      
      public IDictionary<string,string> GetDiaryEntries()
      {
         // Returns the live dictionary, not a copy, so changes made by the caller are saved by
         // Save.
         return diaryEntries;
      }
      
      public void SetDiaryEntry (DateTime date, string text)
      {
         // With null or empty text the key stays removed; otherwise it is set, so each date has at
         // most one entry.
         string key = date.ToString ("dd-MM-yyy");
         if (diaryEntries.ContainsKey (key))
            diaryEntries.Remove (key);
         if (text != null && text.Length > 0)   // a deleted note leaves the cache: it is sent once
            diaryEntries[key] = text;
      }


      /// <summary>
      /// Save the settings as xml in the logbook extension.
      /// </summary>
      public void Save()
      {
         // create initial xml doc
         XmlDocument xmlDoc = new XmlDocument();
         // The document has no root yet, so InsertBefore with a null reference appends the
         // declaration, which leaves it first once the root is appended at the end.
         XmlDeclaration xmlDec = xmlDoc.CreateXmlDeclaration ("1.0", "utf-8", null);
         xmlDoc.InsertBefore (xmlDec, xmlDoc.DocumentElement);
         
         // root node with version
         XmlElement nodeRoot = xmlDoc.CreateElement (SyncInfo.xmlTags.rootElement);
         nodeRoot.SetAttribute (SyncInfo.xmlTags.version, CURRENT_VERSION.ToString());

         // write main sync xml node
         if (uid != null && uid.Length > 0)
            nodeRoot.SetAttribute (SyncInfo.xmlTags.uid, uid);
         if (email != null && email.Length > 0)
            nodeRoot.SetAttribute (SyncInfo.xmlTags.email, email);
         // The password is stored through PasswordCrypto.Encrypt and LoadData passes it through
         // Decrypt. Empty fields get no attribute, which LoadData reads back as empty strings.
         if (password != null && password.Length > 0)
            nodeRoot.SetAttribute (SyncInfo.xmlTags.pw, PasswordCrypto.Encrypt (password));
         if (profilePhotoUrl != null && profilePhotoUrl.Length > 0)
            nodeRoot.SetAttribute (SyncInfo.xmlTags.photo, profilePhotoUrl);
         if (displayName != null && displayName.Length > 0)
            nodeRoot.SetAttribute (SyncInfo.xmlTags.name, displayName);
         // Written as the enum name, which LoadData reads back through XmlUtils.ReadEnumAttrib
         // with Privacy.Default as the fallback.
         nodeRoot.SetAttribute (SyncInfo.xmlTags.privacy, defaultPrivacy.ToString());
         // These dates use Local mode, and LoadData parses each one with the same mode.
         if (lastSyncDate.HasValue)
            nodeRoot.SetAttribute (SyncInfo.xmlTags.syncDate, XmlConvert.ToString (lastSyncDate.Value, XmlDateTimeSerializationMode.Local));
         if (lastGearSyncDate.HasValue)
            nodeRoot.SetAttribute (SyncInfo.xmlTags.gearSyncDate, XmlConvert.ToString (lastGearSyncDate.Value, XmlDateTimeSerializationMode.Local));
         if (lastExpiredWarnDate.HasValue)
            nodeRoot.SetAttribute (SyncInfo.xmlTags.expireDate, XmlConvert.ToString (lastExpiredWarnDate.Value, XmlDateTimeSerializationMode.Local));
         // The diaryInfo element is written even when empty; its syncDate uses UTC mode while
         // pushDate uses Local, matching the modes LoadData applies to each.
         XmlElement nodeDiary = xmlDoc.CreateElement (SyncInfo.xmlTags.diaryInfo);
         if (lastDiarySyncDate.HasValue)   
            nodeDiary.SetAttribute (SyncInfo.xmlTags.syncDate, XmlConvert.ToString (lastDiarySyncDate.Value, XmlDateTimeSerializationMode.Utc));
         if (lastDiaryPushDate.HasValue)
            nodeDiary.SetAttribute (SyncInfo.xmlTags.pushDate, XmlConvert.ToString (lastDiaryPushDate.Value, XmlDateTimeSerializationMode.Local));
         foreach (KeyValuePair<string, string> entry in diaryEntries)
         {
            XmlElement nodeEntry = xmlDoc.CreateElement (SyncInfo.xmlTags.entry);
            nodeEntry.SetAttribute (SyncInfo.xmlTags.date, entry.Key);
            nodeEntry.InnerText = entry.Value;
            nodeDiary.AppendChild (nodeEntry);
         }
         nodeRoot.AppendChild (nodeDiary);
         if (errorText != null && errorText.Length > 0)
            nodeRoot.SetAttribute (SyncInfo.xmlTags.errorText, errorText);
         // Written as "true" or "false", which XmlConvert.ToBoolean reads back in LoadData.
         nodeRoot.SetAttribute (SyncInfo.xmlTags.signedIn, XmlConvert.ToString (signedIn));         

         // member deleted activities (for two-way sync)
         if (removedActivities.Count > 0)
         {
            // The deletedActivities element is only written when the set is non-empty; LoadData
            // finds its children through the deletedActivities/activity path.
            XmlElement nodeDeleted = xmlDoc.CreateElement (SyncInfo.xmlTags.deletedActivities);
            nodeRoot.AppendChild (nodeDeleted);

            foreach (long id in removedActivities.Keys)
            {
               XmlElement nodeActivity = xmlDoc.CreateElement (SyncInfo.xmlTags.activity);
               nodeDeleted.AppendChild (nodeActivity);
               nodeActivity.SetAttribute (SyncInfo.xmlTags.id, id.ToString());
            }
         }
         
         // member deleted equipment (for two-way sync)
         if (removedEquipment.Count > 0)
         {
            XmlElement nodeDeleted = xmlDoc.CreateElement (SyncInfo.xmlTags.deletedGear);
            nodeRoot.AppendChild (nodeDeleted);
            
            foreach (long id in removedEquipment.Keys)
            {
               XmlElement nodeGear = xmlDoc.CreateElement (SyncInfo.xmlTags.gear);
               nodeDeleted.AppendChild (nodeGear);
               nodeGear.SetAttribute (SyncInfo.xmlTags.id, id.ToString());
            }
         }

         // write user metric cache
         XmlElement nodeUserMetrics = xmlDoc.CreateElement (SyncInfo.xmlTags.userMetrics);
         // The userMetrics element is always written, with one child for each name in
         // UserMetricService.AllMetrics.
         nodeRoot.AppendChild (nodeUserMetrics);
         
         foreach (string metric in UserMetricService.AllMetrics)
            WriteUserMetrics (xmlDoc, nodeUserMetrics, metric);
         
         // save xml data
         xmlDoc.AppendChild (nodeRoot);
         // The root is appended only after all its children are built, and the text is encoded as
         // UTF-8, the encoding LoadData decodes with.
         byte[] data = System.Text.Encoding.UTF8.GetBytes (xmlDoc.OuterXml);
         logbook.SetExtensionData (Plugin.Instance.Id, data);
         logbook.Athlete.Name = logbook.Athlete.Name; // trigger global db save
      }

      private void WriteUserMetrics (XmlDocument xmlDoc, XmlElement nodeUserMetrics, string metric)
      {
         // The metric name itself becomes the element name, so names in
         // UserMetricService.AllMetrics must be valid XML names; the element is written even when
         // its list is empty.
         XmlElement root = xmlDoc.CreateElement (metric);
         nodeUserMetrics.AppendChild (root);
         
         if (userMetricCache.ContainsKey (metric))
         {
            foreach (MetricCacheEntry entry in userMetricCache[metric])
            {
               XmlElement element = xmlDoc.CreateElement (SyncInfo.xmlTags.metric);
               root.AppendChild (element);
               element.SetAttribute (SyncInfo.xmlTags.utc, XmlConvert.ToString (entry.utc, XmlDateTimeSerializationMode.Utc));
               element.SetAttribute (SyncInfo.xmlTags.local, XmlConvert.ToString (entry.local, XmlDateTimeSerializationMode.Local));
               // XmlConvert writes the float in a culture-independent form, so the value reads
               // back the same in any locale.
               element.SetAttribute (SyncInfo.xmlTags.value, XmlConvert.ToString (entry.value));                  
            }
         }
      }

      /// <summary>
      /// Load info from packed xml data in logbook extension data
      /// </summary>
      private SyncInfo (ILogbook logbook, byte[] data)
      {
         // Unlike the public constructor, the metric cache is only filled for names that
         // ReadMetricNodes reaches.
         this.logbook = logbook;         
         LoadData (data);
         
         // first time called?
         if (Synchronizer.Instance.LoadedVersion == -1)
            Synchronizer.Instance.LoadedVersion = version;
      }
      
      private void LoadData (byte[] data)
      {
         try
         {
            string s = "";
            // load xml doc
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, the parser fetches no external DTDs or entities referenced by the
            // stored text.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml (System.Text.Encoding.UTF8.GetString (data));
            
            // main sync fields
            XmlElement nodeRoot = xmlDoc.DocumentElement;
            // An empty or non-numeric version throws here, which skips the rest of the loading:
            // fields read after this point keep their earlier values.
            version = XmlConvert.ToInt32 (nodeRoot.GetAttribute (SyncInfo.xmlTags.version));
            uid = nodeRoot.GetAttribute (SyncInfo.xmlTags.uid);
            email = nodeRoot.GetAttribute (SyncInfo.xmlTags.email);
            password = PasswordCrypto.Decrypt (nodeRoot.GetAttribute (SyncInfo.xmlTags.pw));
            profilePhotoUrl = nodeRoot.GetAttribute (SyncInfo.xmlTags.photo);
            displayName = nodeRoot.GetAttribute (SyncInfo.xmlTags.name);
            defaultPrivacy = XmlUtils.ReadEnumAttrib (nodeRoot, SyncInfo.xmlTags.privacy, Privacy.Default);
            // The dates are cleared first, so any attribute missing from the data leaves its date
            // null rather than a value from before.
            lastSyncDate = null;
            lastGearSyncDate = null;
            lastExpiredWarnDate = null;
            lastDiarySyncDate = null;
            lastDiaryPushDate = null;
            s = nodeRoot.GetAttribute (SyncInfo.xmlTags.syncDate);
            if (s.Length > 0)
            {
               // Each date has its own try block, so one unreadable date stays null without
               // stopping the rest of the load.
               try { lastSyncDate = XmlConvert.ToDateTime (s, XmlDateTimeSerializationMode.Local); }
               catch {}
            }
            s = nodeRoot.GetAttribute (SyncInfo.xmlTags.gearSyncDate);
            if (s.Length > 0)
            {
               try { lastGearSyncDate = XmlConvert.ToDateTime (s, XmlDateTimeSerializationMode.Local); }
               catch {}
            }
            s = nodeRoot.GetAttribute (SyncInfo.xmlTags.expireDate);
            if (s.Length > 0)
            {
               try { lastExpiredWarnDate = XmlConvert.ToDateTime (s, XmlDateTimeSerializationMode.Local); }
               catch {}
            }
            // The diaryInfo element is found as a direct child of the root; without it, the diary
            // dates stay null and the diary cache is left unchanged.
            XmlElement nodeDiary = (XmlElement) nodeRoot.SelectSingleNode (SyncInfo.xmlTags.diaryInfo);
            if (nodeDiary != null)
            {
               s = nodeDiary.GetAttribute (SyncInfo.xmlTags.syncDate);
               if (s.Length > 0)
               {
                  try { lastDiarySyncDate = XmlConvert.ToDateTime (s, XmlDateTimeSerializationMode.Utc); }
                  catch {}
               }            
               s = nodeDiary.GetAttribute (SyncInfo.xmlTags.pushDate);
               if (s.Length > 0)
               {
                  try { lastDiaryPushDate = XmlConvert.ToDateTime (s, XmlDateTimeSerializationMode.Local); }
                  catch {}
               }            
               diaryEntries.Clear();
               // The indexer is used, so if two entries have the same date attribute the later one
               // wins.
               foreach (XmlElement nodeEntry in nodeDiary.SelectNodes (SyncInfo.xmlTags.entry))
                  diaryEntries[nodeEntry.GetAttribute (SyncInfo.xmlTags.date)] = nodeEntry.InnerText;
            }
            errorText = nodeRoot.GetAttribute (SyncInfo.xmlTags.errorText);
            s = nodeRoot.GetAttribute (SyncInfo.xmlTags.signedIn);
            // A missing attribute counts as signed out; the public constructor sets it to true
            // afterwards anyway.
            signedIn = (s.Length > 0 ? XmlConvert.ToBoolean (s) : false);

            // deleted activities sublist (for two-way sync)
            XmlNodeList deletedList = nodeRoot.SelectNodes (SyncInfo.xmlTags.deletedActivities + "/" + SyncInfo.xmlTags.activity);
            removedActivities.Clear();
            foreach (XmlElement deletedActivity in deletedList)
            {
               // A missing or non-numeric id throws to the outer catch, which also skips the
               // equipment list and the metric cache.
               long id = XmlConvert.ToInt64 (deletedActivity.GetAttribute (SyncInfo.xmlTags.id));
               if (!removedActivities.ContainsKey (id))
                  removedActivities.Add (id, true);
            }

            // deleted equipment sublist (for two-way sync)
            deletedList = nodeRoot.SelectNodes (SyncInfo.xmlTags.deletedGear + "/" + SyncInfo.xmlTags.gear);
            removedEquipment.Clear();
            foreach (XmlElement deletedGear in deletedList)
            {
               long id = XmlConvert.ToInt64 (deletedGear.GetAttribute (SyncInfo.xmlTags.id));
               if (!removedEquipment.ContainsKey (id))
                  removedEquipment.Add (id, true);
            }

            // read user metric cache
            foreach (string metric in UserMetricService.AllMetrics)
               ReadMetricNodes (nodeRoot, metric);
         }
         catch (Exception e)
         {
            // Errors are only written to the trace; the caller gets an instance with whatever
            // fields were loaded before the failure.
            Trace.WriteLine (e.ToString());
         }
      }

      private void ReadMetricNodes (XmlElement nodeRoot, string metric)
      {
         // Any list already held for the metric is dropped and replaced, even when the saved data
         // has no entries for it.
         userMetricCache.Remove (metric);
         userMetricCache.Add (metric, new List<MetricCacheEntry>());
         XmlNodeList metricList = nodeRoot.SelectNodes (SyncInfo.xmlTags.userMetrics + "/" + metric + "/" + SyncInfo.xmlTags.metric);
         foreach (XmlElement entry in metricList)
         {
            string utc = entry.GetAttribute (SyncInfo.xmlTags.utc);
            string local = entry.GetAttribute (SyncInfo.xmlTags.local);
            string value = entry.GetAttribute (SyncInfo.xmlTags.value);
            // An entry missing any of its three attributes is skipped; the local time is read back
            // with Unspecified mode, and the value is narrowed from double to float.
            if (utc.Length != 0 && local.Length != 0 && value.Length != 0)
               userMetricCache[metric].Add (
                  new MetricCacheEntry (
                     XmlConvert.ToDateTime (utc, XmlDateTimeSerializationMode.Utc),
                     XmlConvert.ToDateTime (local, XmlDateTimeSerializationMode.Unspecified),
                     (float) XmlConvert.ToDouble (value)));
         }
      }
   }
}
