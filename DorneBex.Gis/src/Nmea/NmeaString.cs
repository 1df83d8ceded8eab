using System;
using DorneBex.Gis.Devices;
using DorneBex.Gis.Positioning;
using System.Globalization;
using DorneBex.Gis.Properties;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace DorneBex.Gis.Nmea;

/// <summary>
/// Represents a parsed NMEA sentence with access to its raw data, source, and payload.
/// </summary>
/// <remarks>
/// <para>
/// <c>NmeaString</c> is the base class for all strongly-typed NMEA sentences (e.g., GGA, RMC, GSA). It provides
/// helpers for detecting and validating sentences (checksum calculation/validation), extracting the message token,
/// mapping identifiers to concrete types, and safely parsing raw spans into the appropriate subclass.
/// </para>
/// <para>
/// Important: These methods operate on raw ASCII bytes and must only be used with NMEA 0183 strings.
/// Using these methods with other character encodings is undefined behavior.
/// </para>
/// <para>
/// Key responsibilities:
/// - Validate and compute NMEA checksums
/// - Detect whether an input string is an NMEA sentence
/// - Extract the canonical message token (e.g., "GGA" from "$GPGGA")
/// - Attempt to parse raw input into a concrete NmeaString subclass with payload handling
/// </para>
/// <para>
/// This class is non-sealed to allow additional NMEA message types to subclass it. Additional message types
/// may be implemented by third-party code without modifying this assembly.
/// </para>
/// </remarks>
public abstract class NmeaString
{
  /// <summary>
  /// Performs the message-specific parsing of the raw NMEA sentence into strongly-typed fields.
  /// </summary>
  /// <param name="nmeaComponents">The pre-parsed components of the raw NMEA sentence, including message identifier, data, and checksum.</param>
  protected abstract void ParseData(in RawNmeaStringComponents nmeaComponents);

  /// <summary>
  /// Initializes a new instance of the <see cref="NmeaString"/> class.
  /// </summary>
  /// <param name="rawNmeaString">The immutable, source-aware raw NMEA sentence to wrap.</param>
  /// <remarks>
  /// Derived classes may use this base constructor to access the raw sentence and its source metadata.
  /// </remarks>
  protected NmeaString(RawNmeaString rawNmeaString)
  {
    // RawString is set first. Derived constructors and ParseData can rely on it being present.
    RawString = rawNmeaString;
    NmeaMessageSource = new NmeaMessageSource(rawNmeaString);
  }

  public NmeaMessageSource NmeaMessageSource { get; }

  /// <summary>
  /// Gets the raw NMEA sentence.
  /// </summary>
  public RawNmeaString RawString { get; internal set; }

  /// <summary>
  /// Calculates the NMEA checksum for the provided sentence.
  /// </summary>
  /// <param name="nmeaString">The NMEA sentence as a character span (may include leading <c>$</c> and/or a trailing <c>*</c> section).</param>
  /// <returns>The XOR checksum across all bytes after the leading <c>$</c> and up to the field delimiter (<c>*</c>).</returns>
  /// <remarks>
  /// <para>
  /// The checksum is computed by XORing the byte value of each character between the leading <c>$</c> (if present)
  /// and the start of the checksum delimiter <c>*</c> (if present).
  /// </para>
  /// </remarks>
  public static int CalculateChecksum(in ReadOnlySpan<char> nmeaString)
  {
    // Starting value for the XOR fold. Empty input, or input that begins with '*', gives 0.
    var checksum = 0;

    // Only the body is folded. For "$AB*..." the result is 'A' (0x41) XOR 'B' (0x42) = 0x03.
    foreach (var b in nmeaString)
    {
      // Only the first '*' counts. The hex digits after it are never part of the checksum.
      if (b == '*')
      {
        break;
      }

      // Every '$' is skipped, wherever it appears, not just the leading one.
      if (b == '$')
      {
        continue;
      }

      // Convert.ToByte throws OverflowException for a char above 255, so non-ASCII input fails
      // here instead of being folded.
      checksum ^= Convert.ToByte(b);
    }

    return checksum;
  }

  /// <summary>
  /// Determines whether the provided three-letter message token corresponds to a known message type.
  /// </summary>
  /// <param name="message">The three-character message token (e.g., "GGA", "RMC").</param>
  /// <returns><c>true</c> if the token is recognized and this type can process it; otherwise, <c>false</c>.</returns>
  /// <remarks>
  /// This method checks against the set of supported NMEA sentence tokens recognized by this library.
  /// To add support for a new NMEA message type, update this list and <see cref="GetMatchingMessage"/> accordingly.
  /// </remarks>
  public static bool CanProcessMessage(ReadOnlySpan<char> message)
  {
    // The check is exact and case-sensitive. The token must already have any "GP" prefix removed
    // (see GetMessage), so "GPGGA" does not match.
    return message.SequenceEqual("GGA".AsSpan())
      || message.SequenceEqual("GBS".AsSpan())
      || message.SequenceEqual("GLL".AsSpan())
      || message.SequenceEqual("GNS".AsSpan())
      || message.SequenceEqual("GSA".AsSpan())
      || message.SequenceEqual("GSV".AsSpan())
      || message.SequenceEqual("RMC".AsSpan())
      || message.SequenceEqual("VTG".AsSpan())
      || message.SequenceEqual("ZDA".AsSpan())
      || message.SequenceEqual("RRE".AsSpan())
      || message.SequenceEqual("GST".AsSpan())
      || message.SequenceEqual("PJSI".AsSpan())
      || message.SequenceEqual("RD1".AsSpan());
  }

  /// <summary>
  /// Maps a three-letter message token to its canonical constant.
  /// </summary>
  /// <param name="message">The three-character message token.</param>
  /// <returns>The canonical token string when matched; otherwise, an empty string.</returns>
  /// <remarks>
  /// This is useful when callers need a normalized token for lookup or logging.
  /// </remarks>
  public static string GetMatchingMessage(in ReadOnlySpan<char> message)
  {
    // The order of these checks does not matter because the tokens are distinct. Unknown tokens
    // fall through to the empty string, which TryParseString's switch sends to its default branch.
    if ("GGA".AsSpan().SequenceEqual(message))
    {
      return "GGA";
    }

    if ("GLL".AsSpan().SequenceEqual(message))
    {
      return "GLL";
    }

    if ("VTG".AsSpan().SequenceEqual(message))
    {
      return "VTG";
    }

    if ("RMC".AsSpan().SequenceEqual(message))
    {
      return "RMC";
    }

    if ("GSA".AsSpan().SequenceEqual(message))
    {
      return "GSA";
    }

    if ("GSV".AsSpan().SequenceEqual(message))
    {
      return "GSV";
    }

    if ("GBS".AsSpan().SequenceEqual(message))
    {
      return "GBS";
    }

    if ("RRE".AsSpan().SequenceEqual(message))
    {
      return "RRE";
    }

    if ("GST".AsSpan().SequenceEqual(message))
    {
      return "GST";
    }

    if ("GNS".AsSpan().SequenceEqual(message))
    {
      return "GNS";
    }

    if ("PJSI".AsSpan().SequenceEqual(message))
    {
      return "PJSI";
    }

    if ("RD1".AsSpan().SequenceEqual(message))
    {
      return "RD1";
    }

    return string.Empty;
  }

  /// <summary>
  /// Extracts the three-letter message token from a raw NMEA sentence and removes an optional vendor/talker prefix
  /// (e.g., converts <c>"$GPGGA"</c> to <c>"GGA"</c>).
  /// </summary>
  /// <param name="nmeaString">The NMEA sentence as a character span.</param>
  /// <returns>The normalized message token sans the <c>$</c> and sans any vendor prefix such as <c>GP</c>.</returns>
  /// <remarks>
  /// Handles range checking to avoid out-of-bounds indexes when the sentence is malformed.
  /// </remarks>
  public static ReadOnlySpan<char> GetMessage(ReadOnlySpan<char> nmeaString)
  {
    // An empty input yields an empty span, not an exception.
    if (nmeaString.IsEmpty)
    {
      return null;
    }

    // If there is no '$', start is -1 and the slice begins at index 0.
    var start = nmeaString.IndexOf('$');
    var endIndex = nmeaString.IndexOf(',');
    // The slice length equals the comma index minus one. For "$GPGGA,..." the comma is at 6, so
    // Slice(1, 5) gives "GPGGA". With no comma, everything after the '$' is taken.
    endIndex = endIndex > -1 ? endIndex - 1 : nmeaString.Length - 1;

    var message = nmeaString.Slice(start + 1, endIndex);
    // Only a "GP" prefix is removed, compared case-insensitively. Other talker prefixes are kept
    // as part of the token.
    return message.StartsWith("GP".AsSpan(), StringComparison.OrdinalIgnoreCase)
      ? message.Slice(2)
      : message.Slice(0);
  }

  /// <summary>
  /// Validates the checksum of an NMEA sentence by recomputing it and comparing to the sentence’s trailing hex value.
  /// </summary>
  /// <param name="nmeaString">The NMEA sentence as a character span. The last two characters are interpreted as a hex checksum.</param>
  /// <returns><c>true</c> if the computed checksum equals the two-character hex value in the sentence; otherwise, <c>false</c>.</returns>
  /// <remarks>
  /// Implementation detail:
  /// The checksum is XOR of bytes between the leading <c>$</c> and <c>*</c>. The expected value is parsed
  /// from the last two characters of <paramref name="nmeaString"/> as hexadecimal using invariant culture.
  /// </remarks>
  public static bool HasValidChecksum(ReadOnlySpan<char> nmeaString)
  {
    // The sentence must end in exactly two hex digits, as in "...*47". Input shorter than two
    // characters makes Slice throw.
    var hexValueSpan = nmeaString.Slice(nmeaString.Length - 2);
    // A non-hex tail throws rather than returning false, so callers must be ready for
    // ArgumentException.
    if (!int.TryParse(hexValueSpan, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hexValue))
    {
      throw new ArgumentException(Resources.NmeaString_ChecksumCannotBeParsed);
    }

    // The whole span is passed; CalculateChecksum itself stops at '*'.
    var calculatedChecksum = CalculateChecksum(nmeaString);
    if (calculatedChecksum != hexValue)
    {
      // this string failed checksum.
      return false;
    }

    // this string passes checksum
    return true;
  }

  /// <summary>
  /// Determines whether the raw sentence is compatible with the specified <typeparamref name="T"/> subclass.
  /// </summary>
  /// <typeparam name="T">The strongly-typed NMEA sentence subclass to test against.</typeparam>
  /// <param name="message">The three-character message token parsed from the sentence (e.g., <c>"GGA"</c>).</param>
  /// <returns><c>true</c> if the message token and target <typeparamref name="T"/> are compatible; otherwise, <c>false</c>.</returns>
  /// <remarks>
  /// Returns <c>true</c> when <typeparamref name="T"/> is <see cref="NmeaString"/> (generic allowance) or when
  /// <paramref name="message"/> contains one of the recognized tokens (<c>GGA</c>, <c>GLL</c>, <c>VTG</c>, <c>RMC</c>,
  /// <c>GSA</c>, <c>GSV</c>, <c>GBS</c>, <c>RRE</c>, <c>GST</c>, <c>GNS</c>, <c>PJSI</c>, <c>RD1</c>) and
  /// <typeparamref name="T"/> equals the expected concrete type. Unknown tokens match <see cref="GenericNmeaString"/>.
  /// </remarks>
  public static bool IsMatchingStringType<T>(in ReadOnlySpan<char> message) where T : NmeaString
  {
    // Types are compared exactly, so a subclass of a concrete sentence type never matches its
    // token.
    var targetType = typeof(T);
    if (targetType == typeof(NmeaString))
    {
      // Requesting the base type accepts every token. Unknown tokens then reach the default branch
      // of TryParseString and become GenericNmeaString.
      return true; // all NmeaStrings qualify if they pass initial isNmeaString check.
    }

    // Each known token matches only its own concrete type. "RD1" maps to NmeaStringJascD1 rather
    // than to a type named after the token.
    if ("GGA".AsSpan().SequenceEqual(message))
    {
      return (targetType == typeof(NmeaStringGga)) || (targetType == typeof(NmeaString));
    }
    
    if ("GLL".AsSpan().SequenceEqual(message))
    {
      return (targetType == typeof(NmeaStringGll)) || (targetType == typeof(NmeaString));
    }

    if ("VTG".AsSpan().SequenceEqual(message))
    {
      return (targetType == typeof(NmeaStringVtg)) || (targetType == typeof(NmeaString));
    }

    if ("RMC".AsSpan().SequenceEqual(message))
    {
      return (targetType == typeof(NmeaStringRmc)) || (targetType == typeof(NmeaString));
    }

    if ("GSA".AsSpan().SequenceEqual(message))
    {
      return (targetType == typeof(NmeaStringGsa)) || (targetType == typeof(NmeaString));
    }

    if ("GSV".AsSpan().SequenceEqual(message))
    {
      return (targetType == typeof(NmeaStringGsv)) || (targetType == typeof(NmeaString));
    }

    if ("GBS".AsSpan().SequenceEqual(message))
    {
      return (targetType == typeof(NmeaStringGbs)) || (targetType == typeof(NmeaString));
    }

    if ("RRE".AsSpan().SequenceEqual(message))
    {
      return (targetType == typeof(NmeaStringRre)) || (targetType == typeof(NmeaString));
    }

    if ("GST".AsSpan().SequenceEqual(message))
    {
      return (targetType == typeof(NmeaStringGst)) || (targetType == typeof(NmeaString));
    }

    if ("GNS".AsSpan().SequenceEqual(message))
    {
      return (targetType == typeof(NmeaStringGns)) || (targetType == typeof(NmeaString));
    }

    if ("PJSI".AsSpan().SequenceEqual(message))
    {
      return (targetType == typeof(NmeaStringPjsi)) || (targetType == typeof(NmeaString));
    }

    if ("RD1".AsSpan().SequenceEqual(message))
    {
      return (targetType == typeof(NmeaStringJascD1)) || (targetType == typeof(NmeaString));
    }

    // Any token not listed above is accepted only for GenericNmeaString.
    return (targetType == typeof(GenericNmeaString)) || (targetType == typeof(NmeaString));
  }

  /// <summary>
  /// Determines whether the input appears to be an NMEA sentence based on prefix, delimiter, and checksum-shape heuristics.
  /// </summary>
  /// <param name="nmeaString">The candidate string to evaluate.</param>
  /// <param name="skipChecksum">
  /// When <c>true</c>, indicates the sentence begins with <c>$RD1</c> and typically does not include a checksum. The caller
  /// should skip checksum validation.
  /// </param>
  /// <returns><c>true</c> if the sentence looks like an NMEA sentence; otherwise, <c>false</c>.</returns>
  /// <remarks>
  /// Heuristics used:
  /// - Standard sentences start with <c>$</c> and include a <c>$XXX,</c> prefix followed by a field separator (<c>*</c>) near the end.
  /// - Special/proprietary sentences (e.g., <c>$PJSI</c>) that begin with <c>$P</c> and include a checksum delimiter near the end.
  /// - Special sentences starting with <c>$RD1</c> are treated as valid without checksum validation.
  /// </remarks>
  public static bool IsNmeaString(ReadOnlySpan<char> nmeaString, out bool skipChecksum)
  {
    skipChecksum = false;

    if (nmeaString.IsEmpty)
    {
      return false;
    }

    // A comma at index 6 means a five-character address after '$', such as "$GPGGA,". '*' must sit
    // 3 or 4 characters from the end, which leaves two hex digits plus at most one trailing
    // character.
    var looksNmeaValid =
        // Starts with '$'
        nmeaString.StartsWith("$".AsSpan())
        // message identifier seems legit
        && nmeaString.IndexOf(',') == 6
        // a checksum is there
        && (nmeaString.IndexOf('*') == nmeaString.Length - 3 || nmeaString.IndexOf('*') == nmeaString.Length - 4);

    // A sentence passing this test keeps skipChecksum false.
    if (looksNmeaValid)
    {
      return true;
    }

    // Proprietary sentences may have an address of any length, but must end exactly at the two
    // checksum digits.
    if (nmeaString.StartsWith("$P".AsSpan()) && (nmeaString.IndexOf('*') == nmeaString.Length - 3))
    {
      // proprietary sentence e.g. $PJSI
      return true;
    }

    // This test comes last, so an "$RD1" sentence that already passed a test above keeps
    // skipChecksum false.
    if (nmeaString.StartsWith("$RD1".AsSpan()))
    {
      // special case - skip a checksum
      skipChecksum = true;
      return true;
    }

    return false;
  }

  /// <summary>
  /// If available, attempts to extract the UTC timestamp for the given NMEA string.
  /// </summary>
  /// <param name="rawNmeaString">The raw NMEA sentence.</param>
  /// <param name="timeStamp">
  /// When successful, contains the parsed UTC timestamp. When unsuccessful, <see cref="DateTime.MinValue"/>.
  /// </param>
  /// <returns><c>true</c> if a timestamp could be parsed from the sentence; otherwise, <c>false</c>.</returns>
  /// <remarks>
  /// Only GGA, RMC, ZDA, GNS and GBS sentences are inspected; the time field is read from the characters
  /// following the message identifier.
  /// If the sentence does not contain a time field, the method returns <c>false</c> and outputs <see cref="DateTime.MinValue"/>.
  /// </remarks>
  public static bool TryGetTimeStamp(RawNmeaString rawNmeaString, out DateTime timeStamp)
  {
    // Message here is compared without a talker prefix, the same way GetMessage produces it.
    var components = rawNmeaString.GetComponents();
    if (components.Message.SequenceEqual("GGA".AsSpan())
        || components.Message.SequenceEqual("RMC".AsSpan())
        || components.Message.SequenceEqual("ZDA".AsSpan())
        || components.Message.SequenceEqual("GNS".AsSpan())
        || components.Message.SequenceEqual("GBS".AsSpan()))
    {
      var full = components.FullString;
      // The check assumes a five-character address, so the time field starts at index 7, right
      // after the comma at 6. Nine characters are read, as in "123519.00". Inputs shorter than 17
      // characters are rejected before slicing.
      var parsed = full.IsEmpty || full.Length < 17 ? (DateTime?)null
        : full.Slice(7, 9).ParseNmeaUtcTime();
      // Both an unparseable time and a missing one report false with DateTime.MinValue.
      if (!parsed.HasValue)
      {
        timeStamp = DateTime.MinValue;
        return false;
      }
      timeStamp = parsed.Value;
      return true;
    }

    timeStamp = DateTime.MinValue;
    return false;
  }

  /// <summary>
  /// Attempts to parse a raw NMEA sentence into the most specific known <see cref="NmeaString"/> subtype.
  /// </summary>
  /// <param name="rawNmeaString">The raw NMEA sentence.</param>
  /// <param name="parsedNmeaString">
  /// When the method returns <c>true</c>, contains the parsed NMEA sentence instance (typed as <see cref="NmeaString"/>).
  /// </param>
  /// <returns><c>true</c> if the sentence was recognized and parsed; otherwise, <c>false</c>.</returns>
  /// <remarks>
  /// This overload allows the parser to determine the appropriate concrete type by the message token found in the sentence.
  /// It supports tokens: GGA, GLL, VTG, RMC, GSA, GSV, GBS, RRE, GST, GNS, PJSI and RD1.
  /// </remarks>
  public static bool TryParseString(RawNmeaString rawNmeaString, [NotNullWhen(true)] out NmeaString? parsedNmeaString)
  {
    return TryParseString<NmeaString>(rawNmeaString, out parsedNmeaString);
  }

  /// <summary>
  /// Attempts to parse a string into a strongly-typed specific NMEA string indicated by generic marker.
  /// </summary>
  /// <typeparam name="T">The target type to parse. Must derive from <see cref="NmeaString"/>.</typeparam>
  /// <param name="rawNmeaString">String to parse.</param>
  /// <param name="parsedString">
  /// When the method returns <c>true</c>, contains the parsed NMEA string of type <typeparamref name="T"/> or an appropriate subtype.
  /// </param>
  /// <returns><c>true</c> if the string was successfully recognized and parsed; otherwise, <c>false</c>.</returns>
  /// <remarks>
  /// The method first validates the sentence shape, calculates the message token, and ensures the requested type
  /// matches the message token. When <typeparamref name="T"/> is <see cref="NmeaString"/>, a concrete type is instantiated
  /// according to the token discovered. If the token is unknown and <typeparamref name="T"/> is <see cref="NmeaString"/>
  /// or <see cref="GenericNmeaString"/>, a <see cref="GenericNmeaString"/> instance is created.
  /// Additional supported types may be added.
  /// </remarks>
  public static bool TryParseString<T>(RawNmeaString rawNmeaString, [NotNullWhen(true)] out T? parsedString) where T : NmeaString
  {
    // The order is shape first, then that a checksum is present, then the type match. Only the
    // presence of a checksum is required here; its value is not compared.
    var components = rawNmeaString.GetComponents();

    if (!IsNmeaString(components.FullString, out var skipChecksum))
    {
      parsedString = default;
      return false;
    }

    // An "$RD1" sentence is the only kind allowed through without a checksum.
    if (!components.Checksum.HasValue && !skipChecksum)
    {
      parsedString = default;
      return false; // we should always have a checksum, even if it’s wrong.
    }

    // For an unknown token this branch is reached only when T is GenericNmeaString, because
    // IsMatchingStringType returns true for the base type.
    if (!IsMatchingStringType<T>(components.Message))
    {
      if (typeof(T) == typeof(NmeaString) || typeof(T) == typeof(GenericNmeaString))
      {
        // handle newly encountered message types
        if (IsNmeaString(components.FullString, out _))
        {
          // A generic instance is returned unparsed; its ParseData would throw.
          var unknownString = new GenericNmeaString(rawNmeaString);
          parsedString = unknownString as T;
          return true;
        }
      }

      parsedString = default;
      return false;
    }

    NmeaString? nmeaString;
    // GetMatchingMessage returns the empty string for tokens that are accepted but have no case
    // here (such as "ZDA" from CanProcessMessage), which sends them to default.
    switch (GetMatchingMessage(components.Message))
    {
      case "GGA":
        nmeaString = new NmeaStringGga(rawNmeaString);
        break;
      case "GLL":
        nmeaString = new NmeaStringGll(rawNmeaString);
        break;
      case "VTG":
        nmeaString = new NmeaStringVtg(rawNmeaString);
        break;
      case "RMC":
        nmeaString = new NmeaStringRmc(rawNmeaString);
        break;
      case "GSA":
        nmeaString = new NmeaStringGsa(rawNmeaString);
        break;
      case "GSV":
        nmeaString = new NmeaStringGsv(rawNmeaString);
        break;
      case "GBS":
        nmeaString = new NmeaStringGbs(rawNmeaString);
        break;
      case "GST":
        nmeaString = new NmeaStringGst(rawNmeaString);
        break;
      case "RRE":
        nmeaString = new NmeaStringRre(rawNmeaString);
        break;
      case "GNS":
        nmeaString = new NmeaStringGns(rawNmeaString);
        break;
      case "PJSI":
        nmeaString = new NmeaStringPjsi(rawNmeaString);
        break;
      case "RD1":
        nmeaString = new NmeaStringJascD1(rawNmeaString);
        break;
      default:
        // handle newly encountered message types
        if (typeof(T) == typeof(NmeaString) || typeof(T) == typeof(GenericNmeaString))
        {
          // Returning before ParseData is required, because GenericNmeaString.ParseData always
          // throws.
          nmeaString = new GenericNmeaString(rawNmeaString);
          parsedString = nmeaString as T;
          return true;
        }

        parsedString = default;
        return false;
    }

    // Any exception from field parsing turns into false, so a half-filled instance is never
    // returned.
    try
    {
      nmeaString.ParseData(in components);
      // The "as" cast cannot fail here, since IsMatchingStringType has already checked T against
      // the concrete type.
      parsedString = nmeaString as T;
      return true;
    }
    catch
    {
      parsedString = default;
      return false;
    }
  }

  /// <summary>
  /// Returns the canonical string representation of this instance.
  /// </summary>
  /// <returns>The raw NMEA sentence as captured by <see cref="RawString"/>.</returns>
  public override string ToString()
  {
    // The raw sentence, checksum included, is returned unchanged.
    return RawString.ToString();
  }
}
