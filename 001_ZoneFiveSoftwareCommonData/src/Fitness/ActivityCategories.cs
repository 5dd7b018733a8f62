using System;
using System.Collections.Generic;
using System.Text;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace ZoneFiveSoftware.Common.Data.Fitness
{
   /// <summary>
   /// Helper class for working with activity categories
   /// </summary>
   public class ActivityCategories
   {
      /// <summary>
      /// Member names are part of the resource keys built in Label, so renaming a member changes
      /// which string is looked up.
      /// </summary>
      public enum StandardCategory
      {
         Run,
         Bike,
         Swim,
         Walk,
         Row,
         XCSki,
         Other
      }

      public ActivityCategories()
      {
      }

      /// <summary>
      /// Get the display name for a standard activity category (i.e. Run, Bike, Swim, etc.)
      /// </summary>
      public static string Label(StandardCategory category)
      {
         // ResourceManager.GetString returns null when no resource has this key.
         return Properties.Resources.ResourceManager.GetString("ActivityCategories_Standard_" + category.ToString());
      }

      /// <summary>
      /// Find the activity categories that match a specific standard category.
      /// 
      /// To do this, it looks for categories that start with certain names
      /// (such as "Run", "Running", and the localized version of Run).
      /// </summary>
      public static IList<IActivityCategory> FindCategories(IEnumerable<IActivityCategory> categories, StandardCategory category)
      {
         //First determine the appropriate prefix of the names to use.
         IDictionary<StandardCategory,string[]> prefills = new Dictionary<StandardCategory, string[]>();
         // Each entry holds the English long form, the English short form and the localized label.
         // The prefixes are scanned in this order, so categories matching an earlier prefix come
         // first in the result.
         prefills.Add(StandardCategory.Run, new string[] { "Running", "Run", ActivityCategories.Label(StandardCategory.Run) });
         prefills.Add(StandardCategory.Bike, new string[] { "Cycling", "Bike", ActivityCategories.Label(StandardCategory.Bike) });
         prefills.Add(StandardCategory.Swim, new string[] { "Swimming", "Swim", ActivityCategories.Label(StandardCategory.Swim) });
         prefills.Add(StandardCategory.Walk, new string[] { "Walking", "Walk", ActivityCategories.Label(StandardCategory.Walk) });
         prefills.Add(StandardCategory.Row, new string[] { "Rowing", "Row", ActivityCategories.Label(StandardCategory.Row) });
         prefills.Add(StandardCategory.XCSki, new string[] { "Skiing", "Ski", ActivityCategories.Label(StandardCategory.XCSki) });
         prefills.Add(StandardCategory.Other, new string[] { "Other", "Misc", ActivityCategories.Label(StandardCategory.Other) });

         //Then find the ones that match.
         List<IActivityCategory> found = new List<IActivityCategory>();
         // Every enum member is registered above, so this is false only for a value cast from
         // outside the enum, which gives an empty list.
         if (prefills.ContainsKey(category))
         {
            AddCategories(categories, prefills[category], found);
         }
         return found;
      }

      /// <summary>
      /// Scans the full list (recursively) to find categories that have a name
      /// beginning with any of the items listed in categoryNamePrefills.
      /// </summary>
      private static void AddCategories(IEnumerable<IActivityCategory> categories, string[] categoryNamePrefills, IList<IActivityCategory> found)
      {
         //NOTE: this code does a case-INSENSITIVE comparison
         foreach (string prefill in categoryNamePrefills)
         {
            foreach (IActivityCategory category in categories)
            {
               // The comparison is a case-insensitive prefix match using the current culture.
               // "Run" therefore also matches "Running". The Contains check stops a category that
               // matches several prefixes from being added twice.
               if (category.Name.StartsWith(prefill, true, null) && !found.Contains(category))
               {
                  found.Add(category);
               }
               // Children are searched whether or not their parent matched, so a matching
               // subcategory under an unrelated parent is still found.
               if (category.SubCategories.Count > 0)
               {
                  AddCategories(category.SubCategories, categoryNamePrefills, found);
               }
            }
         }
      }
   }
}
