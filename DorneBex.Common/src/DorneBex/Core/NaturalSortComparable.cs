namespace DorneBex.Core
{
   /// <summary>
   /// General purpose comparable class providing String.Compare features in a more natural order to humans (as opposed to CPU). Leverages comparable interface.
   /// </summary>
   public class NaturalSortComparable : IComparable<string>, IComparable
   {
      public NaturalSortComparable(string comparable)
      {
         // Null is rejected up front, so _comparable is never null.
         _comparable = comparable ?? throw new ArgumentNullException("comparable");
      }

      /// <summary>
      /// Anything that is not a string or another NaturalSortComparable, including null, returns
      /// -1.
      /// </summary>
      public int CompareTo(object? obj)
      {
         if (obj is string objString)
         {
            return CompareTo(objString);
         }
         if (obj is NaturalSortComparable objComparable)
         {
            return CompareTo(objComparable._comparable);
         }
         return -1;
      }

      /// <summary>
      /// A null other is passed through to the shared comparer.
      /// </summary>
      public int CompareTo(string? other)
      {
         return NaturalSort.Compare(_comparable, other);
      }

      private readonly string _comparable;
   }
}
