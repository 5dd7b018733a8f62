/*
 * Reads and writes per-category sync settings, a sport name and a sharing level, stored as plugin
 * extension text on a fitness activity category in the form "sport=X|share=Y". The constructor
 * parses that text, and Save writes it back. The Sport and Share getters fall back to the nearest
 * ancestor category that has a value, building a fresh instance for each parent on every call.
 * GetSharingText turns a sharing level into display text, adding the synchronizer's default
 * privacy when the level is Default.
 */
using System;
using System.Text;
using ZoneFiveSoftware.Common.Data.Fitness;
using System.Diagnostics;
using ZoneFiveSoftware.BrareTia.OnlineSyncPlugin.Service;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    class ActivityCategorySyncInfo
    {
        /// <summary>
        /// Member names are parsed from and written to the extension text by Enum.Parse and
        /// ToString, and they also form resource keys, so renaming a member changes stored data and
        /// text lookups.
        /// </summary>
        public enum Sharing { None, Default, Private, Friends, Public }

        /// <summary>
        /// Helper function to determine if one activity catagory is a descendant of another.
        /// </summary>
        /// <param name="parent">Possible parent catagory</param>
        /// <param name="decendant">Possible descendant catagory</param>
        /// <returns>True if indeed parent is an ancestor of decendant</returns>
        public static bool IsDecendant(IActivityCategory parent, IActivityCategory decendant) {
            // Walks up the parent chain from decendant, so a category counts as its own descendant
            // and IsDecendant(a, a) is true; the walk ends false once Parent is null at the root.
            while (decendant != null) {
                if (parent == decendant) return true;
                decendant = decendant.Parent;
            }

            return false;
        }

        public static string DefaultSport = "Other";

        private IActivityCategory category;
        private string sport = null;
        private Sharing? share = null;

        /// <summary>
        /// Returns a user visible text string for the given sharing level.
        /// </summary>
        /// <param name="shareInfo">The sharing level</param>
        public static string GetSharingText(Sharing? shareInfo) {
            // A null level is shown as Default; the resource key becomes e.g.
            // "Text_Sharing_Friends".
            Sharing share = shareInfo.HasValue ? shareInfo.Value : Sharing.Default;
            string ret = ResourceLookup.GetString("Text_Sharing_" + share.ToString());

            if (share == Sharing.Default) {
                RemoteService.Privacy defPriv = Synchronizer.Instance.DefaultPrivacy;
                // A default privacy of None adds nothing; any other value appends its own resource
                // text in parentheses.
                if (defPriv != RemoteService.Privacy.None) {
                    ret += " (" + ResourceLookup.GetString("Text_Sharing_" + Synchronizer.Instance.DefaultPrivacy.ToString()) + ")";
                }
            }

            return ret;
        }
        
        public ActivityCategorySyncInfo(IActivityCategory category) {
            this.category = category;
            // Any failure while reading the extension text is traced and leaves sport and share
            // null, so the category then inherits both from its parent.
            try {
                string extensionText = category.GetExtensionText(Plugin.Instance.Id);
                if (extensionText != null && extensionText.Length > 0) {
                    string[] pieces = extensionText.Split('|');
                    foreach (string p in pieces) {
                        string[] values = p.Split('=');
                        // Pieces without '=' or with unknown keys are ignored; an empty piece, as
                        // produced by the leading '|' Save writes when no sport is set, matches no
                        // case.
                        switch (values[0]) {
                            case "sport":
                                if (values.Length > 1) {
                                    sport = values[1];
                                }
                                break;
                            case "share":
                                if (values.Length > 1) {
                                    // An unparsable share name is dropped silently, leaving share
                                    // null.
                                    try {
                                        share = (Sharing)Enum.Parse(typeof(Sharing), values[1]);
                                    } catch (Exception) { }
                                }
                                break;
                        }
                    }
                }
            } catch (Exception ex) {
                Trace.WriteLine(ex.ToString());
            }
            // Three bare sport names are mapped to a "Group: Sport" form, e.g. "Yoga" becomes
            // "Gym: Yoga"; any other name is kept unchanged.
            if (sport != null) {
                if (sport == "Hiking") {
                    sport = "Walking: Hiking";
                } else if (sport == "Yoga") {
                    sport = "Gym: Yoga";
                } else if (sport == "Strength") {
                    sport = "Gym: Strength";
                }
            }
        }

        public void Save() {
            // Only values set on this category are written: no sport with share Public gives
            // "|share=Public", and neither gives an empty string.
            string value = "";
            if (sport != null) {
                value += "sport=" + sport;
            }
            if (share != null) {
                value += "|share=" + share.Value.ToString();
            }
            category.SetExtensionText(Plugin.Instance.Id, value);
        }


        public Sharing? Share {
            // Returns this category's own value, else the parent's resolved value, recursing to
            // the root; null means no category on the path set one. The setter stores only on this
            // category, and Save must be called to persist it.
            get {
                if (share != null)
                    return share;
                else if (category.Parent != null) {
                    ActivityCategorySyncInfo syncInfo = new ActivityCategorySyncInfo(category.Parent);
                    return syncInfo.Share;
                }
                return null;
            }
            set { this.share = value; }
        }

        public string Sport {
            // Resolved the same way as Share: own value first, then each ancestor in turn.
            get {
                if (sport != null)
                    return sport;
                else if (category.Parent != null) {
                    ActivityCategorySyncInfo syncInfo = new ActivityCategorySyncInfo(category.Parent);
                    return syncInfo.Sport;
                }
                return null;
            }
            set { this.sport = value; }
        }
    }
}
