/*
 * Keeps per-item sync state for the online sync plugin as one text blob in the item's extension
 * data, stored under the plugin's Id. Load parses '|'-separated "key=value" pairs into a
 * dictionary and passes them to the virtual SetValues. Save writes back the string built by the
 * virtual GetValueText. EquipmentSyncInfo overrides both hooks so a photo URL and a '!'-joined
 * list of activity reference ids travel in the same blob.
 */
using System;
using System.Collections.Generic;

using ZoneFiveSoftware.Common.Data.Fitness;
using System.Xml;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
	class ItemSyncInfo
	{
		protected IExtensionData item;
		protected long remoteId = 0;
		protected IDictionary<string, string> values = new Dictionary<string, string>();
		protected DateTime? syncDate = null;

		public ItemSyncInfo(IExtensionData item)
		{
			this.item = item;
		}

		public void Load()
		{
			values = new Dictionary<string, string>();

			try
			{
				String valueText = item.GetExtensionText(Plugin.Instance.Id);
				if (valueText != null && valueText.Length > 0)
				{
					foreach (String valueGroup in valueText.Split('|'))
					{
						// Splits on the first '=' only, so a value may itself contain '='. Groups
						// with no '=' are dropped, and a repeated key keeps its first value, e.g.
						// "id=5|id=7" yields id 5.
						String[] splitValue = valueGroup.Split(new char[] { '=' }, 2);
						if ((splitValue.Length >= 2) && !values.ContainsKey(splitValue[0]))
						{
							values.Add(splitValue[0], splitValue[1]);
						}
					}
				}
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex.ToString());
			}
			
			// Runs outside the try, so pairs parsed before a failure still apply, and an exception
			// from XmlConvert on a malformed id or date propagates out of Load.
			SetValues(values);
		}

        public void Save()
        {
            ZoneFiveSoftware.Common.Visuals.Fitness.IApplication application = Plugin.Instance.Application;
            // Skipped while the main window is closing or disposed, and the text is then not
            // written. Invoke runs the write on the UI thread.
            if (!application.MainWindow.IsDisposed && !application.MainWindow.Disposing)
            {
                application.MainWindow.Invoke((System.Windows.Forms.MethodInvoker)delegate()
                {
                    item.SetExtensionText(Plugin.Instance.Id, GetValueText());
                });
            }
        }

		protected virtual void SetValues(IDictionary<string, string> values) {
			foreach(KeyValuePair<string, string> value in values)
			{
				switch (value.Key)
				{
					// Either key fills remoteId; an empty value leaves the current id unchanged.
					case "id":
					case "nid":
						if (value.Value.Length > 0) {
							remoteId = XmlConvert.ToInt64(value.Value);
						}
						break;
					case "sync":
						if (value.Value.Length > 0)
						{
							syncDate = XmlConvert.ToDateTime(value.Value, XmlDateTimeSerializationMode.Utc);
						}
						break;

				}
			}
		}

		protected virtual String GetValueText()
		{
			// The id is always written, even 0; with remoteId 42 and a sync date this gives
			// "id=42|sync=" followed by the UTC XML timestamp.
			String result = "id=" + remoteId;
			if (syncDate != null)
			{
				result += "|sync=" + XmlConvert.ToString((DateTime) syncDate, XmlDateTimeSerializationMode.Utc);
			}
			return result;
		}

		public long RemoteId
		{
			get {
				return remoteId;
			}
			set
			{
				remoteId = value;
			}
		}

		public DateTime? SyncDate
		{
			get {
				return syncDate;
			}
			set
			{
				syncDate = value;
			}
		}
	}

	/// <summary>
	/// A class to store information on sync status of an equipment item
	/// </summary>
	class EquipmentSyncInfo : ItemSyncInfo
	{
		private IEquipmentItem equipmentItem = null;
		private String photoUrl = null;
		private IList<String> localActivities = new List<String>();

		public EquipmentSyncInfo(IEquipmentItem item)
			: base(item)
		{
			equipmentItem = item;
			// Load dispatches to the overridden SetValues, so the photo and activity keys are read
			// as well.
			Load();
		}

		protected override void SetValues(IDictionary<string, string> values)
		{
			base.SetValues(values);
			
			foreach (KeyValuePair<string, string> value in values)
			{
				switch (value.Key)
				{
					case "photo":
						photoUrl = value.Value;
						break;
					case "localActivities":
						localActivities.Clear();
						// Reverses the '!' join in GetValueText; an empty value yields one empty
						// entry.
						foreach (String activityString in value.Value.Split('!'))
						{
							localActivities.Add(activityString);
						}
						break;
				}
			}
		}

		protected override String GetValueText()
		{
			String result = base.GetValueText();
			if (photoUrl != null && photoUrl.Length > 0)
			{
				result += "|photo=" + photoUrl;
			}
			if (localActivities.Count > 0)
			{
				String activitiesString = "";
				foreach (String activityString in localActivities)
				{
					if (activitiesString.Length > 0)
					{
						activitiesString += "!";
					}
					activitiesString += activityString;
				}
				result += "|localActivities=" + activitiesString;
			}
			return result;
		}

		public String PhotoUrl
		{
			get
			{
				return photoUrl;
			}
			set
			{
				photoUrl = value;
			}
		}

		/// <summary>
		/// Rebuilds the list with the reference ids of this equipment's activities whose sync info
		/// reports a remote id of zero or less.
		/// </summary>
		public void RefreshLocalActivities()
		{
			localActivities.Clear();
			foreach (IActivity activity in equipmentItem.ActivitiesUsedWith)
			{
				ActivitySyncInfo info = new ActivitySyncInfo(activity);
				if (info.RemoteId <= 0)
				{
					localActivities.Add(((IGPSRouteItem)activity).ReferenceId);
				}
			}
		}

		/// <summary>
		/// Returns the live list, so changes made through it are included by the next Save.
		/// </summary>
		public IList<String> LocalActivities
		{
			get
			{
				return localActivities;
			}
		}
	}
}
