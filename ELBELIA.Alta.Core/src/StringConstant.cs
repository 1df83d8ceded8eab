namespace ELBELIA.Alta
{
    /// <summary>
    /// A class for string constants.
    /// </summary>
    public static class StringConstant
    {
        /// <summary>
        /// An asterisk.
        /// </summary>
        public const string Asterisk = "*";

        /// <summary>
        /// Use with LineFeed for Windows line endings.
        /// </summary>
        public const string CarriageReturn = "\r";

        /// <summary>
        /// A comma.
        /// </summary>
        public const string Comma = ",";
        
        /// <summary>
        /// A dash.
        /// </summary>
        public const string Dash = "-";

        /// <summary>
        /// A string with a value of 00
        /// </summary>
        public const string DoubleZero = "00";

        /// <summary>
        /// An empty string.
        /// </summary>
        public const string EmptyString = "";

        /// <summary>
        /// The string representing the Chinese language.
        /// </summary>
        public const string LanguageChinese = "chinese";

        /// <summary>
        /// Culture codes matching the language names below; German and Chinese carry a region or
        /// script tag, the rest are neutral.
        /// </summary>
        public const string LanguageCodeChinese = "zh-Hans";
        public const string LanguageCodeEnglish = "en";
        public const string LanguageCodeFrench = "fr";
        public const string LanguageCodeGerman = "de-DE";
        public const string LanguageCodeItalian = "it";
        public const string LanguageCodePortuguese = "pt";
        public const string LanguageCodeSpanish = "es";

        /// <summary>
        /// The string representing the English language.
        /// </summary>
        public const string LanguageEnglish = "english";

        /// <summary>
        /// The string representing the French language.
        /// </summary>
        public const string LanguageFrench = "french";

        /// <summary>
        /// The string representing the German language.
        /// </summary>
        public const string LanguageGerman = "german";

        /// <summary>
        /// The string representing the Italian language.
        /// </summary>
        public const string LanguageItalian = "italian";

        /// <summary>
        /// The string representing the Portuguese language.
        /// </summary>
        public const string LanguagePortuguese = "portuguese";
        
        /// <summary>
        /// The string representing the Spanish language.
        /// </summary>
        public const string LanguageSpanish = "spanish";

        /// <summary>
        /// The line feed.
        /// </summary>
        public const string LineFeed = "\n";

        /// <summary>
        /// The Mirus title string value.
        /// </summary>
        public const string MirusTitle = "Mirus";

        /// <summary>
        /// The double format string.
        /// </summary>
        public const string NumberFormat000 = "0.00";

        /// <summary>
        /// The double format string with 1 decimal.
        /// </summary>
        public const string NumberFormat1Decimal = "0.#";

        /// <summary>
        /// The double format string with 2 decimals.
        /// </summary>
        public const string NumberFormat2Decimal = "0.##";

        /// <summary>
        /// The string format for a double with up to 2 decimals.
        /// </summary>
        public const string NumberFormat2DecimalPlaceHolder = "#.##";

        /// <summary>
        /// The double format string with 3 decimals.
        /// </summary>
        public const string NumberFormat3Decimal = "0.###";

        /// <summary>
        /// The numeric format with three decimals that doesn't remove trailing zeros.
        /// </summary>
        public const string NumberFormatForced3Decimal = "0.000";
        
        /// <summary>
        /// The double format string with 6 decimals.
        /// </summary>
        public const string NumberFormatLargeDecimal = "0.######";

        /// <summary>
        /// Always shows two decimals and a third only when nonzero, so 1.5 gives "1.50" and 1.2345
        /// gives "1.235".
        /// </summary>
        public const string NumberFormatThousandsPlaceHolder = "0.00#";
        /// <summary>
        /// The string version of 9.
        /// </summary>
        public const string NumberNine = "9";

        /// <summary>
        /// The string version of 1.
        /// </summary>
        public const string NumberOne = "1";

        /// <summary>
        /// The string version of 10.
        /// </summary>
        public const string NumberTen = "10";

        /// <summary>
        /// The period.
        /// </summary>
        public const string Period = ".";
        
        /// <summary>
        /// The question mark.
        /// </summary>
        public const string QuestionMark = "?";

        /// <summary>
        /// A colon.
        /// </summary>
        public const string SemiColon = ":";

        /// <summary>
        /// A space.
        /// </summary>
        public const string Space = " ";

        /// <summary>
        /// A tab.
        /// </summary>
        public const string Tab = "\t";

        /// <summary>
        /// Two tab characters, built from Tab so both stay in step.
        /// </summary>
        public const string TabDoubled = Tab + Tab;

        /// <summary>
        /// The string version of x.
        /// </summary>
        public const string XLowerCase = "x";

        /// <summary>
        /// The string version of zero.
        /// </summary>
        public const string Zero = "0";
    }
}
