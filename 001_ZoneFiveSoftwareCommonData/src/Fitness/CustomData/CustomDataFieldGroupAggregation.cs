namespace ZoneFiveSoftware.Common.Data.Fitness.CustomData
{
    /// <summary>
    /// Defines a CustomData value (e.g. at the Activity leve) that can be aggregated from a group of CustomData
    /// values at another level (e.g. a group of intervals for an Activity).  The data here stores whether the
    /// underlying CustomDataProvider supports aggregation, and if so which function should be used for
    /// aggregation.
    /// </summary>
    public class CustomDataFieldGroupAggregation
   {
      /// <summary>
      /// Enum of possible ways to aggregate a CustomDataValue type from one grouping level to the next e.g.
      /// if you had a number value/date value/string value number/date/string CustomDataValue with various
      /// CustomDataValueGroupAggregation types to aggregate it from interval to activity level:
      /// Blank=>''; SameOrMultiple=>value if same; Count; Sum; Minimum; Maximum; First; Last; Average.
      /// </summary>
      public enum AggregationType
      {
         /// <summary>
         /// Member names are part of the resource keys built in Label, so renaming or adding a
         /// member needs a matching resource string.
         /// </summary>
         Blank,
         SameOrMultiple,
         Count,
         Sum,
         Minimum,
         Maximum,
         First,
         Last,
         Average,
         TimeWeightedAverage
      }

      /// <summary>
      /// Get the localized label for a specific AggregationType.
      /// </summary>
      public static string Label(AggregationType type)
      {
         // The key is the prefix plus the member name, e.g. "CustomDataField_AggregationType_Sum";
         // ResourceManager.GetString returns null when no resource has that key.
         return ZoneFiveSoftware.Common.Properties.Resources.ResourceManager.GetString("CustomDataField_AggregationType_" + type.ToString());
      }
   }
}
