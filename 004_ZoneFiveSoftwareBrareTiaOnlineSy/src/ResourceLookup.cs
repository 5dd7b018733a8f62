/*
 * Gives typed access to the plug-in's localized texts. Each property passes its own name as a key
 * to GetString, which asks the generated Properties.Resources manager for that entry. Some entries
 * are composite format strings; their placeholders are listed above them and must be filled with
 * string.Format by the caller. The others are plain labels, titles and messages.
 */
using System;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    /// <summary>
    /// The plug-in's user visible texts, from Properties/Resources in the current UI culture.
    /// </summary>
    class ResourceLookup
    {
        /// <summary>
        /// When Properties.Resources.Culture is null, the ResourceManager uses the thread's current
        /// UI culture. A key that no resource file holds yields null rather than an exception.
        /// </summary>
        public static string GetString(string key)
        {
            return Properties.Resources.ResourceManager.GetString(key, Properties.Resources.Culture);
        }

        /// <summary>
        /// The property name and the resource key are the same string. Renaming one without the
        /// other makes the getter return null, and a null label can leave the control showing no
        /// text.
        /// </summary>
        public static string UI_Text_LastSyncNever { get { return GetString("UI_Text_LastSyncNever"); } }
        /// <summary>
        /// Nothing is cached: every read looks the text up again, so a change to
        /// Properties.Resources.Culture shows at the next read.
        /// </summary>
        public static string UI_Text_CheckingForNewActivities { get { return GetString("UI_Text_CheckingForNewActivities"); } }
        /// <summary>{0} activity, {1} number, {2} total</summary>
        public static string UI_Text_ReadingActivityProgress { get { return GetString("UI_Text_ReadingActivityProgress"); } }
        public static string UI_Text_CheckingForHeathInfo { get { return GetString("UI_Text_CheckingForHeathInfo"); } }
        public static string UI_Text_CheckingForNewEquipment { get { return GetString("UI_Text_CheckingForNewEquipment"); } }
        public static string UI_Text_CheckingForNewDailyDiaryEntries { get { return GetString("UI_Text_CheckingForNewDailyDiaryEntries"); } }
        /// <summary>{0} start time, {1} number, {2} total</summary>
        public static string UI_Text_AddingNewActivityProgress { get { return GetString("UI_Text_AddingNewActivityProgress"); } }
        public static string UI_Text_ProblemAddingActivity { get { return GetString("UI_Text_ProblemAddingActivity"); } }
        /// <summary>{0} start time, {1} number, {2} total</summary>
        public static string UI_Text_UpdatingExistingActivityProgress { get { return GetString("UI_Text_UpdatingExistingActivityProgress"); } }
        /// <summary>{0} number, {1} total</summary>
        public static string UI_Text_DeleteExistingActivityProgress { get { return GetString("UI_Text_DeleteExistingActivityProgress"); } }
        /// <summary>{0} name, {1} number, {2} total</summary>
        public static string UI_Text_AddingNewEquipmentProgress { get { return GetString("UI_Text_AddingNewEquipmentProgress"); } }
        public static string UI_Text_ProblemAddingEquipment { get { return GetString("UI_Text_ProblemAddingEquipment"); } }
        /// <summary>{0} name, {1} number, {2} total</summary>
        public static string UI_Text_UpdatingExistingEquipmentProgress { get { return GetString("UI_Text_UpdatingExistingEquipmentProgress"); } }
        /// <summary>{0} number, {1} total</summary>
        public static string UI_Text_DeleteExistingEquipmentProgress { get { return GetString("UI_Text_DeleteExistingEquipmentProgress"); } }
        public static string UI_Text_UpdatingHealthInfo { get { return GetString("UI_Text_UpdatingHealthInfo"); } }
        public static string UI_Text_UpdatingDailyDiary { get { return GetString("UI_Text_UpdatingDailyDiary"); } }
        public static string UI_Text_SettingsPageTitle { get { return GetString("UI_Text_SettingsPageTitle"); } }
        public static string UI_Text_SignInTitle { get { return GetString("UI_Text_SignInTitle"); } }
        public static string UI_Text_Email { get { return GetString("UI_Text_Email"); } }
        public static string UI_Text_Password { get { return GetString("UI_Text_Password"); } }
        public static string UI_Text_SignIn { get { return GetString("UI_Text_SignIn"); } }
        public static string UI_Text_SignUpTitle { get { return GetString("UI_Text_SignUpTitle"); } }
        public static string UI_Text_Name { get { return GetString("UI_Text_Name"); } }
        public static string UI_Text_SignUp { get { return GetString("UI_Text_SignUp"); } }
        /// <summary>{0} name</summary>
        public static string UI_Text_SignedInAs { get { return GetString("UI_Text_SignedInAs"); } }
        public static string UI_Text_SignOut { get { return GetString("UI_Text_SignOut"); } }
        /// <summary>{0} date, or never</summary>
        public static string UI_Text_LastSync { get { return GetString("UI_Text_LastSync"); } }
        public static string UI_Text_SyncNow { get { return GetString("UI_Text_SyncNow"); } }
        /// <summary>
        /// Also the text of SelectSportDialog's cancel button.
        /// </summary>
        public static string UI_Text_Cancel { get { return GetString("UI_Text_Cancel"); } }
        public static string UI_Text_Renew { get { return GetString("UI_Text_Renew"); } }
        public static string UI_Text_ReadOnlyNothingSent { get { return GetString("UI_Text_ReadOnlyNothingSent"); } }
        public static string UI_Text_CategoriesTitle { get { return GetString("UI_Text_CategoriesTitle"); } }
        public static string UI_Text_Sharing { get { return GetString("UI_Text_Sharing"); } }
        public static string UI_Text_SharingOfSelectedCategory { get { return GetString("UI_Text_SharingOfSelectedCategory"); } }
        /// <summary>
        /// Title bar text of SelectSportDialog.
        /// </summary>
        public static string UI_Text_SelectSport { get { return GetString("UI_Text_SelectSport"); } }
        /// <summary>
        /// Also the header of the single column in SelectSportDialog's sport list, though that list
        /// shows no header rows.
        /// </summary>
        public static string UI_Text_Sport { get { return GetString("UI_Text_Sport"); } }
        /// <summary>{0} category name</summary>
        public static string UI_Text_SportOfCategory { get { return GetString("UI_Text_SportOfCategory"); } }
        /// <summary>
        /// Text of SelectSportDialog's OK button.
        /// </summary>
        public static string UI_Text_OK { get { return GetString("UI_Text_OK"); } }
    }
}
