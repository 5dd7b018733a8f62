using System;
using System.Collections;
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Data.GPS
{
   /// <summary>
   /// Represents a spherical rectangle of interest as defined by a north west location and a south east location.
   /// 
   /// Negative latitude values indicate a southern location.
   /// Positive latitude values indicate a northern location.
   /// Negative longitude values indicate a western location.
   /// Positive longitude values indicate an easter location.
   /// </summary>
   public class GPSBounds : IGPSBounds
   {
      /// <summary>
      /// The corners are stored exactly as given. When northWest lies east of southEast, the bounds
      /// cross the 180° meridian.
      /// </summary>
      private IGPSLocation northWest;
      private IGPSLocation southEast;

      /// <summary>
      /// Get a new instance of the GPSBoudns class using the provided north west and south east locations
      /// </summary>
      public GPSBounds(IGPSLocation northWest, IGPSLocation southEast)
      {
         if (northWest == null)
         {
            throw new Exception("Parameter 'northWest' cannot be null.");
         }
         if (southEast == null)
         {
            throw new Exception("Parameter 'southEast' cannot be null.");
         }
         this.northWest = northWest;
         this.southEast = southEast;
      }

      /// <summary>
      /// Get the north west location.
      /// </summary>
      public IGPSLocation NorthWest
      {
         get { return northWest; }
      }

      /// <summary>
      /// Get the south east location.
      /// </summary>
      public IGPSLocation SouthEast
      {
         get { return southEast; }
      }

      /// <summary>
      /// Get the location at the center of the bounds.
      /// </summary>
      public IGPSLocation Center
      {
         get
         {
            // Latitude is the south edge plus half the span. Longitude is the west edge plus half
            // the wrapped span, folded back below 180. Example: west 170, east -160 gives a span
            // of 30, so the center is 185, folded to -175.
            float lat = southEast.LatitudeDegrees + (LatitudeDegrees/2);
            float lon = northWest.LongitudeDegrees + (LongitudeDegrees/2);
            if (lon > 180)
            {
               lon -= 360;
            }
            return new GPSLocation(lat, lon);
         }
      }

      /// <summary>
      /// Get the north location's latitude (North is positive).
      /// </summary>
      public float NorthLatitudeDegrees
      {
         get { return northWest.LatitudeDegrees;}
      }

      /// <summary>
      /// Get the west location's longitude (West is negative).
      /// </summary>
      public float WestLongitudeDegrees
      {
         get { return northWest.LongitudeDegrees; }
      }

      /// <summary>
      /// Get the south location's latitude (South is negative).
      /// </summary>
      public float SouthLatitudeDegrees
      {
         get { return southEast.LatitudeDegrees; }
      }

      /// <summary>
      /// Get the east location's longitude (East is positive).
      /// </summary>
      public float EastLongitudeDegrees
      {
         get { return southEast.LongitudeDegrees; }
      }

      /// <summary>
      /// Get the size in degrees of the longitudinal span.
      /// 
      /// The size returned is sign-wrapped. You can think of the size being in the direction from the 
      /// north west corner to the south east corner.
      /// </summary>
      public float LongitudeDegrees
      {
         get
         {
            // Crossing bounds measure the span through the 180° meridian. Example: west 170, east
            // -170 gives (180-170)+(180-170) = 20. Equal west and east give 360, which the last
            // check turns into 0.
            if (northWest.LongitudeDegrees < southEast.LongitudeDegrees)
            {
               return (southEast.LongitudeDegrees - northWest.LongitudeDegrees);
            }
            else
            {
               float ret = (180 - northWest.LongitudeDegrees) + (180 + southEast.LongitudeDegrees);
               if (ret < 0)
               {
                  ret += 360;
               }
               if (ret >= 360)
               {
                  ret -= 360;
               }
               return ret;
            }
         }
      }

      /// <summary>
      /// Get the size in degrees of the latitudinal span.
      /// </summary>
      public float LatitudeDegrees
      {
         // This is positive only when northWest really is north of southEast. The constructor does
         // not check this.
         get { return northWest.LatitudeDegrees - southEast.LatitudeDegrees; }
      }

      /// <summary>
      /// Determines whether the location provided falls within the bounds.
      /// </summary>
      public bool Contains(IGPSLocation location)
      {
         // All edges are inclusive. When the bounds cross the meridian, a longitude on either side
         // of 180 is accepted.
         if ((location.LatitudeDegrees >= southEast.LatitudeDegrees) &&
             (location.LatitudeDegrees <= northWest.LatitudeDegrees))
         {
            if (northWest.LongitudeDegrees < southEast.LongitudeDegrees)
            {
               return ((location.LongitudeDegrees >= northWest.LongitudeDegrees) && (location.LongitudeDegrees <= southEast.LongitudeDegrees));
            }
            else
            {
               return ((location.LongitudeDegrees >= northWest.LongitudeDegrees) && (location.LongitudeDegrees <= 180)) ||
                      ((location.LongitudeDegrees <= southEast.LongitudeDegrees) && (location.LongitudeDegrees >= -180));
            }
         }
         return false;
      }

      /// <summary>
      /// Determines whether the provided bounds falls completely within the bounds of this object.
      /// </summary>
      public bool Contains(IGPSBounds bounds)
      {
         // All four corners must fall inside these bounds.
         return Contains(bounds.NorthWest) && Contains(bounds.SouthEast) &&
            Contains(new GPSLocation(bounds.NorthLatitudeDegrees, bounds.EastLongitudeDegrees)) &&
            Contains(new GPSLocation(bounds.SouthLatitudeDegrees, bounds.WestLongitudeDegrees));
      }

      /// <summary>
      /// Returns the intersection of bounds (both the current instance and the instance passed as a parameter).
      /// 
      /// If the bounds do not overlap, returns null.
      /// </summary>
      public IGPSBounds Intersect(IGPSBounds bounds)
      {
         // Only bounds that do not cross the meridian are intersected. If either one crosses, the
         // result is null. Edges that just touch give a zero-width or zero-height result rather
         // than null.
         if (WestLongitudeDegrees < EastLongitudeDegrees && bounds.WestLongitudeDegrees < bounds.EastLongitudeDegrees)
         {
            float w = Math.Max(WestLongitudeDegrees, bounds.WestLongitudeDegrees);
            float e = Math.Min(EastLongitudeDegrees, bounds.EastLongitudeDegrees);
            float s = Math.Max(SouthLatitudeDegrees, bounds.SouthLatitudeDegrees);
            float n = Math.Min(NorthLatitudeDegrees, bounds.NorthLatitudeDegrees);
            if (w <= e && s <= n)
            {
               return new GPSBounds(new GPSLocation(n, w), new GPSLocation(s, e));
            }
         }
         return null;
      }

      /// <summary>
      /// Returns the union of bounds (both the current instance and the instance passed as a parameter).
      /// </summary>
      public IGPSBounds Union(IGPSBounds bounds)
      {
         // The edges are combined by plain min/max of the stored values, without the
         // meridian-crossing handling used in Contains.
         float w = Math.Min(WestLongitudeDegrees, bounds.WestLongitudeDegrees);
         float e = Math.Max(EastLongitudeDegrees, bounds.EastLongitudeDegrees);
         float s = Math.Min(SouthLatitudeDegrees, bounds.SouthLatitudeDegrees);
         float n = Math.Max(NorthLatitudeDegrees, bounds.NorthLatitudeDegrees);
         return new GPSBounds(new GPSLocation(n, w), new GPSLocation(s, e));
      }

      /// <summary>
      /// Creates a GPSBounds object by getting the minimum and maximum values of the locations
      /// in the GPSRoute.
      /// 
      /// Null is returned if the route is empty.
      /// </summary>
      public static GPSBounds FromGPSRoute(IGPSRoute route)
      {
         // A null or empty route gives null.
         if (route != null && route.Count > 0)
         {
            return FromGPSLocationList(route.GetValueEnumerator());
         }
         else
         {
            return null;
         }
      }

      /// <summary>
      /// Creates a GPSBounds object by getting the minimum and maximum values of the locations in the
      /// collection.
      /// 
      /// Null is returned if the collection is empty.
      /// </summary>
      public static GPSBounds FromGPSLocations(IEnumerable<IGPSLocation> locations)
      {
         return FromGPSLocationList(locations);
      }

      /// <summary>
      /// Creates a GPSBounds object by getting the minimum and maximum values of the points in the
      /// collection.
      /// 
      /// Null is returned if the collection is empty.
      /// </summary>
      public static GPSBounds FromGPSPoints(IEnumerable<IGPSPoint> points)
      {
         return FromGPSLocationList(points);
      }

      /// <summary>
      /// The sequence is enumerated twice: once for the first item and again in the loop. It must
      /// therefore be re-enumerable, and every item must cast to IGPSLocation.
      /// </summary>
      private static GPSBounds FromGPSLocationList(IEnumerable locations)
      {
         IGPSLocation first = null;
         IEnumerator enumerator = locations != null ? locations.GetEnumerator() : null;
         if (enumerator != null && enumerator.MoveNext())
         {
            first = (IGPSLocation)enumerator.Current;
         }

         if (locations != null && first != null)
         {
            float maxLat = first.LatitudeDegrees;
            float minLat = first.LatitudeDegrees;
            // Two candidate spans are tracked. The mv pair uses raw longitudes. The p pair shifts
            // positive longitudes down by 360, so a cluster straddling 180° becomes contiguous.
            float mvMinLon = first.LongitudeDegrees;
            float mvMaxLon = first.LongitudeDegrees;
            float pMinLon = first.LongitudeDegrees > 0 ? first.LongitudeDegrees - 360 : first.LongitudeDegrees;
            float pMaxLon = pMinLon;

            float lon;
            foreach (IGPSLocation loc in locations)
            {
               maxLat = Math.Max(maxLat, loc.LatitudeDegrees);
               minLat = Math.Min(minLat, loc.LatitudeDegrees);

               lon = loc.LongitudeDegrees;
               mvMinLon = Math.Min(mvMinLon, lon);
               mvMaxLon = Math.Max(mvMaxLon, lon);

               if (lon > 0)
               {
                  lon -= 360;
               }

               pMinLon = Math.Min(pMinLon, lon);
               pMaxLon = Math.Max(pMaxLon, lon);
            }

            float mvWidth = Math.Abs(mvMaxLon - mvMinLon);
            float pWidth = Math.Abs(pMaxLon - pMinLon);

            // The narrower span wins, and a tie keeps the unshifted one. Example: points at 170
            // and -170 give an mv width of 340 but a p width of 20, since 170 becomes -190. That
            // produces bounds that cross the meridian.
            if (mvWidth <= pWidth)
            {
               return new GPSBounds(new GPSLocation(maxLat, mvMinLon), new GPSLocation(minLat, mvMaxLon));
            }
            else
            {
               // Shifted values are moved back into range, so -190 becomes 170. A shifted value of
               // exactly -180 becomes 180.
               if (pMinLon <= -180)
               {
                  pMinLon += 360;
               }
               if (pMaxLon <= -180)
               {
                  pMaxLon += 360;
               }
               return new GPSBounds(new GPSLocation(maxLat, pMinLon), new GPSLocation(minLat, pMaxLon));
            }
         }
         else
         {
            return null;
         }
      }
   }
}
