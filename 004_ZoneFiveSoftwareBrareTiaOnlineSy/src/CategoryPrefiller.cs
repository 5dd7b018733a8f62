using System;
using System.Collections.Generic;

using ZoneFiveSoftware.Common.Data.Fitness;

namespace ZoneFiveSoftware.BrareTia.OnlineSyncPlugin
{
    /// <summary>
    /// Picks the local category of an activity that comes from the server, by its sport and name.
    /// </summary>
    class CategoryPrefiller
    {
        /// <summary>
        /// Reference id of the logbook's root category "My Categories": only activities
        /// below it are synced.
        /// </summary>
        public static string MyCategories_ID = "70eed123-97fd-4f83-8a6d-f42713256349";

        private IActivityCategory myCategories = null;

        public CategoryPrefiller(ILogbook logbook)
        {
            foreach (IActivityCategory category in logbook.ActivityCategories)
            {
                if (category.ReferenceId == MyCategories_ID)
                    myCategories = category;
            }
        }

        /// <summary>
        /// The names of the category and its parents, joined by ": ".
        /// </summary>
        /// <param name="category">The category</param>
        /// <param name="includeRoot">False leaves out the top level category (e.g. "My Categories")</param>
        public static string CategoryPath(IActivityCategory category, bool includeRoot)
        {
            if (category == null)
                return "";
            string path = category.Name;
            for (IActivityCategory parent = category.Parent; parent != null; parent = parent.Parent)
            {
                if (parent.Parent == null && !includeRoot)
                    break;
                path = parent.Name + ": " + path;
            }
            return path;
        }

        /// <summary>
        /// Keeps the activity's category if it has the sport, else picks the preferred one.
        /// </summary>
        public void UpdateCategory(IActivity activity, string sportType, string name)
        {
            if (activity.Category != null && SportOf(activity.Category) == sportType)
                return;
            activity.Category = GetPreferredCategory(sportType, name);
        }

        /// <summary>
        /// The category below "My Categories" for a server activity: the one whose path is the
        /// activity's name (the name the upload fell back to) if it has the sport, else the first
        /// one with the sport, else one named after the sport, else "My Categories" itself.
        /// </summary>
        public IActivityCategory GetPreferredCategory(string sportType, string name)
        {
            if (myCategories == null)
                return null;

            IList<IActivityCategory> categories = new List<IActivityCategory>();
            AddCategories(categories, myCategories);

            foreach (IActivityCategory category in categories)
                if (CategoryPath(category, false) == name && SportOf(category) == sportType)
                    return category;
            foreach (IActivityCategory category in categories)
                if (SportOf(category) == sportType && new ActivityCategorySyncInfo(category).Sport != null)
                    return category;
            foreach (IActivityCategory category in categories)
                if (category.Name == sportType || category.Name == Sports.SportName(sportType))
                    return category;
            return myCategories;
        }

        private static string SportOf(IActivityCategory category)
        {
            string sport = new ActivityCategorySyncInfo(category).Sport;
            return sport != null ? sport : ActivityCategorySyncInfo.DefaultSport;
        }

        private static void AddCategories(IList<IActivityCategory> list, IActivityCategory category)
        {
            list.Add(category);
            foreach (IActivityCategory child in category.SubCategories)
                AddCategories(list, child);
        }
    }
}
