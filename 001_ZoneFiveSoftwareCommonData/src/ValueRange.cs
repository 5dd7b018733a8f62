/*
 * Stores an inclusive pair of comparable bounds and orders them at construction, so Lower does not
 * compare above Upper. The internal setters change either bound later without repeating that
 * check.
 */
using System;

namespace ZoneFiveSoftware.Common.Data
{
   /// <summary>
   /// Represents an inclusive range of values
   /// </summary>
   public class ValueRange<T> : IValueRange<T> where T : IComparable
   {
      private T lower;
      private T upper;

      /// <summary>
      /// Example: new ValueRange&lt;int&gt;(5, 2) stores Lower 2 and Upper 5. Equal arguments keep
      /// their given order.
      /// </summary>
      public ValueRange(T lower, T upper)
      {
         //Swap if needed.
         if (lower.CompareTo(upper) > 0)
         {
            this.lower = upper;
            this.upper = lower;
         }
         else
         {
            this.lower = lower;
            this.upper = upper;
         }
      }

      #region IValueRange<T> Members

      public T Lower
      {
         get
         {
            return lower;
         }
      }

      public T Upper
      {
         get
         {
            return upper;
         }
      }

      internal void SetLower(T lower)
      {
         this.lower = lower;
      }

      internal void SetUpper(T upper)
      {
         this.upper = upper;
      }   

      #endregion

      public override string ToString()
      {
         // Prints brackets to show both ends are inclusive, e.g. "[2, 5]".
         return "[" + lower.ToString() + ", " + upper.ToString() + "]";
      }

   }
}
