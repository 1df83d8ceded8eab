namespace DorneBex.Core
{
   /// <summary>
   /// Compares strings in a case insensitive way to provide a more natural sort order. E.g. "Page 2" &lt; "page 10".
   /// </summary>
   public static class NaturalSort
   {
      /// <summary>
      /// A single shared instance built with CurrentCultureIgnoreCase, so the order can depend on
      /// the current culture.
      /// </summary>
      public static readonly IComparer<string> NaturalCultureCaseInsensitiveComparer =
          new NaturalSortComparer(StringComparison.CurrentCultureIgnoreCase);

      public static int Compare(string a, string b)
      {
         return NaturalCultureCaseInsensitiveComparer.Compare(a, b);
      }
   }
}
