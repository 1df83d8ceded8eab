namespace DorneBex.Core
{
   /// <summary>
   /// Compares strings so that runs of digits are ordered by their numeric value, e.g. "Page 2" &lt; "Page 10";
   /// the text between the numbers is compared with the given <see cref="StringComparison"/>.
   /// </summary>
   public class NaturalSortComparer : IComparer<string>
   {
      public NaturalSortComparer(StringComparison comparison)
      {
         _comparison = comparison;
      }

      /// <summary>
      /// Null sorts before any string; numbers that differ only in leading zeros compare equal.
      /// </summary>
      public int Compare(string? x, string? y)
      {
         if (ReferenceEquals(x, y))
         {
            return 0;
         }
         if (x is null)
         {
            return -1;
         }
         if (y is null)
         {
            return 1;
         }

         var ix = 0;
         var iy = 0;
         while (ix < x.Length && iy < y.Length)
         {
            if (char.IsDigit(x[ix]) && char.IsDigit(y[iy]))
            {
               var startX = ix;
               var startY = iy;
               while (ix < x.Length && char.IsDigit(x[ix])) ix++;
               while (iy < y.Length && char.IsDigit(y[iy])) iy++;

               var result = CompareNumbers(x.AsSpan(startX, ix - startX), y.AsSpan(startY, iy - startY));
               if (result != 0)
               {
                  return result;
               }
            }
            else
            {
               var startX = ix;
               var startY = iy;
               while (ix < x.Length && !char.IsDigit(x[ix])) ix++;
               while (iy < y.Length && !char.IsDigit(y[iy])) iy++;

               var result = x.AsSpan(startX, ix - startX).CompareTo(y.AsSpan(startY, iy - startY), _comparison);
               if (result != 0)
               {
                  return result;
               }
            }
         }

         // The string that ran out first sorts first.
         return (x.Length - ix).CompareTo(y.Length - iy);
      }

      private static int CompareNumbers(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
      {
         a = a.TrimStart('0');
         b = b.TrimStart('0');
         // More significant digits is the larger number; same length compares digit by digit.
         if (a.Length != b.Length)
         {
            return a.Length.CompareTo(b.Length);
         }
         return a.SequenceCompareTo(b);
      }

      private readonly StringComparison _comparison;
   }
}
