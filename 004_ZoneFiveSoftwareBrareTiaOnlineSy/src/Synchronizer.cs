using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Sync;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    /// <summary>
    /// Ties the host's current logbook to the online account (its SyncInfo) and runs
    /// the sync on a worker thread.
    /// </summary>
    class Synchronizer
    {
        private static Synchronizer instance = new Synchronizer();

        private ILogbook logbook = null;
        private SyncInfo syncInfo = null;
        private int loadedVersion = -1;
        private Thread thread = null;
        private volatile bool canceled = false;

        public static Synchronizer Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Sync info of the host's current logbook, null if it was never tied to an account.
        /// </summary>
        public SyncInfo SyncInfo
        {
            get
            {
                Refresh();
                return syncInfo;
            }
        }

        /// <summary>
        /// Follows the host's current logbook: loads its sync info and watches for deleted items.
        /// </summary>
        public void Refresh()
        {
            ILogbook current = Plugin.Instance.Application != null ? Plugin.Instance.Application.Logbook : null;
            if (current == logbook || Running)  // a running sync keeps its logbook to its end
                return;

            if (logbook != null)
            {
                logbook.Activities.CollectionChanged -= OnActivitiesChanged;
                logbook.Equipment.CollectionChanged -= OnEquipmentChanged;
            }
            logbook = current;
            loadedVersion = -1;
            syncInfo = SyncInfo.Load(logbook);
            if (logbook != null)
            {
                logbook.Activities.CollectionChanged += OnActivitiesChanged;
                logbook.Equipment.CollectionChanged += OnEquipmentChanged;
            }
        }

        #region Account

        /// <summary>
        /// Signs in and ties the logbook to the account, then sends the athlete's details.
        /// </summary>
        public void SignIn(string email, string password)
        {
            Refresh();
            LoginInfo loginInfo = AthleteService.Login(email, password);

            // the new sync info starts from the saved one: keep what was noted since (deleted items)
            if (syncInfo != null)
                Save();
            syncInfo = new SyncInfo(logbook, loginInfo);
            Save();

            if (!syncInfo.ReadOnlyAccess)
            {
                IAthlete athlete = logbook.Athlete;
                AthleteService.SetAthleteProperties(loginInfo.Cookie, loginInfo.Username, athlete.Sex, athlete.HeightCentimeters,
                    athlete.DateOfBirth, Plugin.Instance.Application.SystemPreferences);
            }
        }

        /// <summary>
        /// Creates the account; signs in to it when the service accepts it.
        /// </summary>
        public AthleteService.SignupInfo SignUp(string fullName, string email, string password)
        {
            AthleteService.SignupInfo info = AthleteService.Signup(Plugin.Instance.Application.SystemPreferences.UICulture,
                email, fullName, password, "");
            if (info.Status == "ok")
                SignIn(email, password);
            return info;
        }

        public void SignOut()
        {
            if (SyncInfo == null)
                return;
            syncInfo.Logout();
            Save();
        }

        #endregion

        #region Sync run

        public bool Running
        {
            get { return thread != null && thread.IsAlive; }
        }

        public bool Canceled
        {
            get { return canceled; }
        }

        /// <summary>
        /// Starts a sync of the signed in logbook on a worker thread.
        /// </summary>
        public void StartSync()
        {
            if (Running || SyncInfo == null || !syncInfo.SignedIn)
                return;

            canceled = false;
            ErrorText = "";
            thread = new Thread(Sync);
            thread.IsBackground = true;
            thread.Start();
        }

        public void CancelSync()
        {
            canceled = true;
        }

        private void Sync()
        {
            try
            {
                // the login session is not kept from one run of the program to the next
                if (syncInfo.LoginCookie == null)
                    SignIn(syncInfo.Email, syncInfo.Password);

                // push first: the next pull starts from this pull's start time, so whatever is
                // sent after the pull would come back at the next sync and overwrite the local
                // changes made in between (activities and diary notes alike)
                WorkerContext context = new WorkerContext(logbook, syncInfo);
                if (!syncInfo.ReadOnlyAccess)
                    new PushOperation(context).Do();
                else
                    WarnReadOnly();
                new PullOperation(context).Do();
            }
            catch (Exception e)
            {
                ErrorText = e.Message;
                Logger.GetLogger(GetType()).Error(e);
            }

            TaskText = "";
            SyncProgress = float.NaN;
            Save();
        }

        /// <summary>
        /// Says once a day that the account is read-only and nothing was sent.
        /// </summary>
        private void WarnReadOnly()
        {
            DateTime? warned = syncInfo.LastSubscriptionExpiredWarningDate;
            if (warned.HasValue && warned.Value.Date == DateTime.Today)
                return;
            syncInfo.LastSubscriptionExpiredWarningDate = DateTime.Now;
            ErrorText = ResourceLookup.UI_Text_ReadOnlyNothingSent;
        }

        /// <summary>
        /// Saves the sync info in the logbook, on the main window's thread.
        /// </summary>
        private void Save()
        {
            SyncInfo info = syncInfo;
            InvokeMainWindow(delegate { info.Save(); });
        }

        private static void InvokeMainWindow(MethodInvoker method)
        {
            Form mainWindow = Plugin.Instance.Application.MainWindow;
            if (!mainWindow.IsDisposed && !mainWindow.Disposing)
                mainWindow.Invoke(method);
        }

        /// <summary>
        /// Version of the sync data as first loaded in this run of the program, -1 before.
        /// </summary>
        public int LoadedVersion
        {
            get { return loadedVersion; }
            set { loadedVersion = value; }
        }

        #endregion

        #region Sync state (kept in SyncInfo)

        public RemoteService.Privacy DefaultPrivacy
        {
            get { return SyncInfo != null ? syncInfo.DefaultPrivacy : RemoteService.Privacy.None; }
        }

        public DateTime? LastSyncDate
        {
            get { return syncInfo.LastSyncDate; }
            set { syncInfo.LastSyncDate = value; }
        }

        public DateTime? LastGearSyncDate
        {
            get { return syncInfo.LastGearSyncDate; }
            set { syncInfo.LastGearSyncDate = value; }
        }

        public DateTime? LastDiarySyncDate
        {
            get { return syncInfo.LastDiarySyncDate; }
            set { syncInfo.LastDiarySyncDate = value; }
        }

        public DateTime? LastDiaryPushDate
        {
            get { return syncInfo.LastDiaryPushDate; }
            set { syncInfo.LastDiaryPushDate = value; }
        }

        /// <summary>
        /// Description of the current sync task (UI)
        /// </summary>
        public string TaskText
        {
            get { return syncInfo != null ? syncInfo.TaskText : ""; }
            set { if (syncInfo != null) syncInfo.TaskText = value; }
        }

        /// <summary>
        /// Progress of the current task 0..1, +infinity while unknown, NaN when idle (UI)
        /// </summary>
        public float SyncProgress
        {
            get { return syncInfo != null ? syncInfo.Progress : float.NaN; }
            set { if (syncInfo != null) syncInfo.Progress = value; }
        }

        public string ErrorText
        {
            get { return syncInfo != null ? syncInfo.ErrorText : ""; }
            set { if (syncInfo != null) syncInfo.ErrorText = value; }
        }

        public IList<SyncInfo.MetricCacheEntry> GetMetricCacheInfo(string metric)
        {
            return syncInfo.GetMetricCacheInfo(metric);
        }

        public void SetMetricCacheInfo(string metric, IList<SyncInfo.MetricCacheEntry> cache)
        {
            syncInfo.SetMetricCacheInfo(metric, cache);
        }

        /// <summary>
        /// A copy of the diary texts last known to be on the server, by date: the push
        /// crosses off the dates it has seen.
        /// </summary>
        public IDictionary<string, string> GetDiaryEntries()
        {
            return new Dictionary<string, string>(syncInfo.GetDiaryEntries());
        }

        public void SetDiaryEntry(DateTime date, string text)
        {
            syncInfo.SetDiaryEntry(date, text);
        }

        #endregion

        #region Deleted items (two-way sync)

        private void OnActivitiesChanged(object sender, NotifyCollectionChangedEventArgs<IActivity> e)
        {
            if (syncInfo != null && e.OldItems.Count > 0)
                syncInfo.AddDeleted(e.OldItems);
        }

        private void OnEquipmentChanged(object sender, NotifyCollectionChangedEventArgs<IEquipmentItem> e)
        {
            if (syncInfo != null && e.OldItems.Count > 0)
                syncInfo.AddDeleted(e.OldItems);
        }

        #endregion
    }
}
