using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using DorneBex.Gis.Geometry;
using DorneBex.Gis.Properties;
using DorneBex.Gis.Units;


namespace DorneBex.Gis.Positioning;
	/// <summary>
	/// A satellite positioning fix with its quality, accuracy and timing characteristics.
	/// </summary>
	public class GnssPosition : Point3D
	{
		#region static member variable

		public const string NoPositionColor = "#F1F1F1";
	
		/// <summary>
		/// The GeoPosition string format.
		/// </summary>
		public const string StringFormat = @"DD.DDDDDDDDD";

		/// <summary>
		/// Epsilon value to add to assist rounding.
		/// </summary>
		public static readonly decimal Epsilon = new decimal(.00000000005);

		private const double DegToRad = Math.PI / 180.0;
		private const double RadToDeg = 180.0 / Math.PI;

		//Accuracy characteristics
		private const string BestFixColor = "#2ECC71";
		private const string LightGreenColor = "#CDDC39";
		private const string ResolvingFixColor = "#FFC107";
		private const string PoorFixColor = "#ff5252";
		private const string BlueColor = "#2979FF";
		private const string SimulatedFixColor = "#B388FF";

		private static readonly List<string> ValidDirectionIndicators = new()
		{
			"N",
			"S",
			"E",
			"W",
			Properties.Resources.Abr_N,
			Properties.Resources.Abr_E,
			Properties.Resources.Abr_S,
			Properties.Resources.Abr_W
		};

		private static readonly List<string> ValidFormatCharacters = new()
		{
			"D",
			"M",
			"S",
			".",
			"I",
			" ",
			"°",
			Environment.NewLine,
			NumberFormatInfo.CurrentInfo.NumberDecimalSeparator
		};

		#endregion
	
		#region public enums

		//
		// Summary:
		//     Specifies the current state of a parse operation.
		private enum ParseState
		{
			//
			// Summary:
			//     The parse operation is at the start of a coordinate.
			Start,
			//
			// Summary:
			//     The parse operation is parsing the degrees.
			Degrees,
			//
			// Summary:
			//     The parse operation is parsing the minutes.
			Minutes,
			//
			// Summary:
			//     The parse operation is parsing the seconds.
			Seconds,
			//
			// Summary:
			//     The parse operation is at the end of a coordinate.
			End
		}

		#endregion

	    #region public variables

	    private DateTime? _receiveTime = null;
	    private TimeSpan _receiveTimeOffset = TimeSpan.Zero;
	    private Stopwatch _stopWatch;
	    private DateTime? _timeStamp = null;

		#endregion
		#region construction

		/// <summary>
		/// Creates a new instance of GnssPosition.
		/// </summary>
		/// <param name="latitude"></param>
		/// <param name="longitude"></param>
		/// <param name="altitude"></param>
		/// <remarks></remarks>
		public GnssPosition(double latitude, double longitude, double altitude)
			: this(null, latitude, longitude, altitude)
		{
		}

		/// <summary>
		/// Creates a new instance of GnssPosition.
		/// </summary>
		/// <param name="utcTime"></param>
		/// <param name="latitude"></param>
		/// <param name="longitude"></param>
		/// <param name="altitude"></param>
		/// <remarks></remarks>
		public GnssPosition(DateTime? utcTime, double latitude, double longitude, double altitude)
			: base(longitude, latitude, altitude)
		{
			TimeStamp = utcTime;
			SeaLevelAltitude = altitude;
			Accuracy = GnssPositionAccuracy.Empty;
		}

		/// <summary>
		/// Creates a new instance of GnssPosition.
		/// </summary>
		/// <param name="utcTime">The GPS sentence time.</param>
		/// <param name="latitude">The GPS latitude string.</param>
		/// <param name="longitude">The GPS longitude string.</param>
		/// <param name="northSouth">The hemisphere this position is located in relation to the equator.</param>
		/// <param name="eastWest">The hemisphere this position is located in relation to the prime meridian.</param>
		/// <param name="altitude">The GPS altitude.</param>
		/// <remarks></remarks>
		public GnssPosition(DateTime utcTime, string latitude, string longitude, Direction northSouth, Direction eastWest,
			double altitude)
		{
			TimeStamp = utcTime;
			Accuracy = GnssPositionAccuracy.Empty;
			// A latitude needs at least two characters (DD) and a longitude at least three (DDD)
			// before the minutes; shorter input gives a NaN position with no receive time set.
			if (!((latitude?.Length >= 2) && (longitude?.Length >= 3)))
			{
				Latitude = Double.NaN;
				Longitude = Double.NaN;
				SeaLevelAltitude = Double.NaN;
				return;
			}

			// The stopwatch measures the time elapsed since this fix was received, for
			// GetElapsedTime.
			_stopWatch = new Stopwatch();
			_stopWatch.Start();
			_receiveTime = DateTime.UtcNow;

			// The sentence layout is DDMM.mmmm for latitude and DDDMM.mmmm for longitude, so the
			// degree digits are split off at a fixed width of 2 and then 3.
			int degreeSubstringLength = 2;
			int multiplier = 1;
			int latDegrees = Convert.ToInt32(latitude.Substring(0, degreeSubstringLength),
				CultureInfo.InvariantCulture);
			double latMinutes = Convert.ToDouble(latitude.Substring(degreeSubstringLength),
				CultureInfo.InvariantCulture) * multiplier;

			degreeSubstringLength = 3;
			int lonDegrees = Convert.ToInt32(longitude.Substring(0, degreeSubstringLength),
				CultureInfo.InvariantCulture);
			double lonMinutes = Convert.ToDouble(longitude.Substring(degreeSubstringLength),
				CultureInfo.InvariantCulture) * multiplier;

			// For example, "4807.038" gives 48 + 7.038/60 = 48.1173 degrees.
			Latitude = DegreesMinutesToDecimal(latDegrees, latMinutes);
			Longitude = DegreesMinutesToDecimal(lonDegrees, lonMinutes);
			SeaLevelAltitude = altitude;

			// The hemisphere arrives separately, so the sign is applied after the conversion.
			if (northSouth == Direction.South)
			{
				Latitude *= -1;
			}
			if (eastWest == Direction.West)
			{
				Longitude *= -1;
			}
		}

		/// <summary>
		/// Creates a new instance of GnssPosition from an existing instance. USE JSON SERIALIZATION CONSTRUCTOR
		/// </summary>
		/// <param name="geoPosition"></param>
		public GnssPosition(GnssPosition geoPosition)
		{
			InitializeFromGeoPosition(geoPosition);
		}

		/// <summary>
		/// JSON serialization constructor.
		/// </summary>
		public GnssPosition()
		{
		}

		#endregion

		#region public properties

		/// <summary>
		/// Accuracy characteristics of this position.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public GnssPositionAccuracy Accuracy { get; set; }

		/// <summary>
		/// Gets or sets the height of the configured antenna.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public double? AntennaHeight { get; set; }

		/// <summary>
		/// Indicates the number of positions averaged together to create this position.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public int? AveragedPositions { get; set; }

		/// <summary>
		/// Gets or sets the number of seconds that were required to acquire the final positions used in the average.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public double? AverageTimeSeconds { get; set; }

		/// <summary>
		/// Gets the number of outliers that were excluded when computing this position average.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public int? OutlierCount { get; set; }

		/// <summary>
		/// The computed standard deviation using the final horizontal position estimate from the computed average and the final position estimate
		/// horizontal components.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public double? StandardDeviation { get; set; }

		/// <summary>
		/// The delta between the receive time and the sentence time.
		/// </summary>
		[JsonIgnore]
		public TimeSpan? ClockOffset
		{
			get
			{
				if (!TimeStamp.HasValue || !ReceiveTime.HasValue)
				{
					return null;
				}
				return ReceiveTime.Value - TimeStamp.Value;
			}
		}

		/// <summary>
		/// Gets and sets age of the differential corrections.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public double? CorrectionAge { get; set; }

		/// <summary>
		/// Gets the source of the correction timing.  Typically: WAAS or RTCM.  Null if the position is not corrected. 
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string CorrectionSource { get; set; }

		/// <summary>
		/// The differential reference station ID (0000-1023).
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public int? DifferentialReferenceStationId { get; set; }

		/// <summary>
		/// The current fix quality.
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
		public FixQuality FixQuality { get; set; }

		/// <summary>
		/// The current fix type.
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
		public FixType FixType { get; set; }

		/// <summary>
		/// Sets the geoid height at this position.
		/// </summary>
		[Obsolete("Use GeoidHeight.")]
		public double? GeoidalAltitude
		{
			set { GeoidHeight = value; }
		}

		/// <summary>
		/// The geoid height for this position (delta between MSL and the ellipsoid height).  May be null if the geoid height has no been computed
		/// or cannot be computed.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public double? GeoidHeight { get; set; }

		/// <summary>
		/// The name of the geoid datum/model used to determine the GeoidHeight.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string GeoidModelName { get; set; }

		/// <summary>
		/// Gets the latitude, in degrees.
		/// </summary>
		[JsonIgnore]
		public double Latitude
		{
			get { return Y; }
			set { Y = value; }
		}

		/// <summary>
		/// Gets the longitude, in degrees.
		/// </summary>
		[JsonIgnore]
		public double Longitude
		{
			get { return X; }
			set { X = value; }
		}

		/// <summary>
		/// The magnetic heading component of the velocity vector. Not implemented for all receivers.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public double? MagneticHeading { get; set; }

		/// <summary>
		/// PositionProviderName
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string PositionProviderName { get; set; }

		/// <summary>
		/// The source of the position.
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
		public PositionSourceType PositionSourceType { get; set; }
		
		/// <summary>
		/// The time the position was received. Used with TimeStamp to determine the clock offset.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public DateTime? ReceiveTime
		{
			get => _receiveTime;
			set
			{
				// The current time is read before the stopwatch restarts, so the offset and the
				// stopwatch share one starting instant; elapsed time is the offset plus the
				// stopwatch reading.
				DateTime now = DateTime.UtcNow;
				if (_stopWatch == null) _stopWatch = new Stopwatch();
				_stopWatch.Restart();
				_receiveTime = value?.ToUniversalTime();
				if (value.HasValue)
				{
					// The offset is measured from the value after it is converted to UTC.
					_receiveTimeOffset = now - _receiveTime.Value;
				}
			}
		}

		/// <summary>
		/// The number of satellites used in fix.
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
		public int SatellitesInFix { get; set; }

		/// <summary>
		/// Gets the seal level altitude in meters.
		/// </summary>
		[JsonIgnore]
		public double SeaLevelAltitude
		{
			get { return Z; }
			set { Z = value; }
		}

		/// <summary>
		/// Get the Ellipsoid height from the saved SeaLevelAltitude and the GeoidHeight separation, if available.
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
		public double? EllipsoidalHeight
		{
			get
			{
				var sealevel = SeaLevelAltitude;
				var geoidSep = GeoidHeight;
				// Without a geoid separation the ellipsoidal height is unknown, so null is
				// returned rather than the sea-level altitude.
				return geoidSep == null ? null : sealevel + geoidSep.GetValueOrDefault();
			}
		}

		/// <summary>
		/// Gets or sets the speed
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public Speed? Speed { get; set; }

		/// <summary>
		/// EPSG SRID of the position.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public long? Srid { get; set; }

		/// <summary>
		/// EPSG SRID of the receiver geodetic position.
		/// </summary>
		[JsonIgnore]
		public long? SourceSrid { get; set; }

		/// <summary>
		/// For averaged positions, the original XYZ triple.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public RawXyz Original { get; set; }

		/// <summary>
		/// The GPS sentence time. Will be converted to UTC when set.
		/// </summary>
		public DateTime? TimeStamp
		{
			get => _timeStamp;
			set
			{
				// Any local or unspecified time is converted to UTC, so ClockOffset and
				// GetElapsedTime compare times of the same kind.
				if (value.HasValue && value.Value.Kind != DateTimeKind.Utc)
				{
					value = value.Value.ToUniversalTime();
				}
				_timeStamp = value;
			}
		}

		/// <summary>
		/// The heading component of the velocity vector. Not implemented for all receivers.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public double? TrueHeading { get; set; }

		#endregion

		#region public static methods

		/// <summary>
		/// Returns true if the left GeoPosition is equivalent to the right GeoPosition.
		/// </summary>
		/// <param name="position"></param>
		/// <param name="other"></param>
		/// <returns></returns>
		public static bool AreEquivalent(GnssPosition position, GnssPosition other)
		{
			if (position == null && other == null)
			{
				return true;
			}
			if (position != null && other == null)
			{
				return false;
			}
			if (position == null)
			{
				return false;
			}
			if (!position.Equals(other))
			{
				return false;
			}

			// Besides the fields compared by Equals, equivalence also requires the same receive
			// time, fix, satellites, accuracy and headings.
			if (!Equals(position.ReceiveTime, other.ReceiveTime))
			{
				return false;
			}

			if (position.FixType != other.FixType)
			{
				return false;
			}

			if (position.FixQuality != other.FixQuality)
			{
				return false;
			}

			if (position.SatellitesInFix != other.SatellitesInFix)
			{
				return false;
			}

			if (!Equals(position.Accuracy, other.Accuracy))
			{
				return false;
			}

			if (position.TrueHeading != other.TrueHeading)
			{
				return false;
			}

			if (position.MagneticHeading != other.MagneticHeading)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Creates a GnssPosition from the provided list, resolving position jitter and delay using all available positions when forming the position.
		/// Outliers are filtered out if requested, which will assist in normalizing the distribution of these positions.
		/// </summary>
		/// <param name="positionsToAverage"></param>
		/// <param name="filteredAverage">When true the position will be examined for outliers and filtered before computing the average.</param>
		/// <returns></returns>
		public static GnssPosition? Average(ICollection<GnssPosition> positionsToAverage, bool filteredAverage = true)
		{
			double latitude;
			double longitude;
			double altitude;
			int? excludedOutliers;
			double? stdDevMeters;

			if (positionsToAverage == null || positionsToAverage.Count == 0)
			{
				return null;
			}

			// A single position is returned as the same instance, not a copy, after its averaging
			// fields have been set.
			if (positionsToAverage.Count == 1)
			{
				GnssPosition singlePosition = positionsToAverage.Single();
				singlePosition.AveragedPositions = 1;
				singlePosition.AverageTimeSeconds = 0.0;
				return singlePosition;
			}

			double totalAltitude = 0.0;
			double totalGeoidHeight = 0.0;
			double bestHdop = double.MaxValue;
			double bestVdop = double.MaxValue;
			double bestPdop = double.MaxValue;
			Speed totalSpeed = new Speed();
			int totalSatellites = 0;
			int totalFixQuality = 0;
			int totalFixType = 0;
			int countSpeed = 0;
			int countGeoid = 0;
			AngularMovingAverage trueHeadingAccumulator = new(positionsToAverage.Count);
			AngularMovingAverage magneticHeadingAccumulator = new(positionsToAverage.Count);
			var horizontalErrors = new List<double>();

			string correctionSource = positionsToAverage.First().CorrectionSource;
			string positionProviderName = positionsToAverage.First().PositionProviderName;
			long? srid = positionsToAverage.First().Srid;
			long? sourceSrid = positionsToAverage.First().SourceSrid;
			HashSet<string> geoidModelNames = new();

			GnssPosition firstPosition = positionsToAverage.FirstOrDefault();
			PositionSourceType? positionSource = firstPosition?.PositionSourceType;
			double? antennaHeight = firstPosition?.AntennaHeight;

			foreach (GnssPosition position in positionsToAverage)
			{
				// Any field that differs between the inputs is cleared to null, so the result
				// keeps only values that all inputs share.
				if (position.PositionSourceType != positionSource) positionSource = null;
				if (position.AntennaHeight != antennaHeight) antennaHeight = null;

				if (position.PositionProviderName != positionProviderName) positionProviderName = null;
				if (position.CorrectionSource != correctionSource) correctionSource = null;
				if (position.Srid != srid) srid = null;
				if (position.SourceSrid != sourceSrid) sourceSrid = null;

				totalAltitude += position.SeaLevelAltitude;
				// Despite its name, totalSatellites holds the largest satellite count seen, not a
				// sum.
				if (position.SatellitesInFix > totalSatellites)
				{
					totalSatellites = position.SatellitesInFix;
				}

				if (position.GeoidHeight != null)
				{
					totalGeoidHeight += position.GeoidHeight.Value;
					countGeoid++;
				}

				if (!string.IsNullOrEmpty(position.GeoidModelName))
				{
					geoidModelNames.Add(position.GeoidModelName);
				}

				if (position.TrueHeading != null)
				{
					trueHeadingAccumulator.AddAngle((double)position.TrueHeading);
				}

				if (position.MagneticHeading != null)
				{
					magneticHeadingAccumulator.AddAngle((double)position.MagneticHeading);
				}

				if (position.Speed != null)
				{
					totalSpeed += (Speed)position.Speed;
					countSpeed++;
				}

				totalFixQuality += (int)position.FixQuality;
				totalFixType += (int)position.FixType;
				if (position.Accuracy != null)
				{
					if (position.Accuracy.HorizontalDilution != null && position.Accuracy.HorizontalDilution < bestHdop)
					{
						bestHdop = (double)position.Accuracy.HorizontalDilution;
					}
					if (position.Accuracy.VerticalDilution != null && position.Accuracy.VerticalDilution < bestVdop)
					{
						bestVdop = (double)position.Accuracy.VerticalDilution;
					}
					if (position.Accuracy.PositionalDilution != null && position.Accuracy.PositionalDilution < bestPdop)
					{
						bestPdop = (double)position.Accuracy.PositionalDilution;
					}
					// Only positive error estimates are collected; zero or missing estimates do
					// not pull the average down.
					if (position.Accuracy.EstimatedHorizontalError != null && position.Accuracy.EstimatedHorizontalError > 0.0)
					{
						horizontalErrors.Add((double)position.Accuracy.EstimatedHorizontalError);
					}
				}
			}

			FixQuality fixQuality = positionsToAverage.Last().FixQuality;
			FixType fixType = positionsToAverage.Last().FixType;

			try
			{
				// The fix quality and fix type use the ceiling of the mean enum value; for
				// example, qualities 1, 1 and 2 give ceil(4/3) = 2.
				fixQuality = (FixQuality)(int)Math.Ceiling((totalFixQuality * 1.0) / positionsToAverage.Count);
				fixType = (FixType)(int)Math.Ceiling((totalFixType * 1.0) / positionsToAverage.Count);
			}
			catch (Exception)
			{
				//Leave fixType as last in list.
			}

			double? averageGeoidHeight = null;
			if (countGeoid > 0 && !Double.IsNaN(totalGeoidHeight))
			{
				averageGeoidHeight = totalGeoidHeight / countGeoid;
			}

			var geoidModelName = string.Join(";", geoidModelNames);

			double? bestCalculatedHdop = null;
			// The dilution values keep the best (lowest) value seen; MaxValue means none was
			// found, and zero is treated as missing.
			if (bestHdop > 0 && bestHdop < double.MaxValue)
			{
				bestCalculatedHdop = bestHdop;
			}

			double? bestCalculatedVdop = null;
			if (bestVdop > 0 && bestVdop < double.MaxValue)
			{
				bestCalculatedVdop = bestVdop;
			}

			double? bestCalculatedPdop = null;
			if (bestPdop > 0 && bestPdop < double.MaxValue)
			{
				bestCalculatedPdop = bestPdop;
			}

			GnssPositionAccuracy accuracy =
				new(bestCalculatedHdop, bestCalculatedVdop, bestCalculatedPdop);

			// Convenience function to compute the geocentric average and assign the output variables.
			void ComputeUnfilteredAverage()
			{
				(latitude, longitude) = AverageGeocentric(positionsToAverage);
				altitude = totalAltitude / positionsToAverage.Count;
				excludedOutliers = null;
			}

			// Convenience function to compute average of positions after applying outlier filtering.
			void ComputeAverage()
			{
				// Examine the positions to determine if any are outliers.
				if (filteredAverage && positionsToAverage.Count > 1)
				{
					// Medians are used as the centre so that one wild point moves the outlier gate
					// less than a mean would.
					var medianLat = GetMedian(positionsToAverage.Select(p => p.Latitude));
					var medianLon = GetMedian(positionsToAverage.Select(p => p.Longitude));
					var medianAlt = GetMedian(positionsToAverage.Select(p => p.SeaLevelAltitude));
					// A position without an error estimate counts as 10 m when the median error is
					// taken.
					double baseMoe = GetMedian(positionsToAverage.Select(p => p.Accuracy?.EstimatedHorizontalError ?? 10.0));
					var stdDevLat = GetStandardDeviation(positionsToAverage.Select(p => p.Latitude), medianLat);
					var stdDevLon = GetStandardDeviation(positionsToAverage.Select(p => p.Longitude), medianLon);
					var stdDevAlt = GetStandardDeviation(positionsToAverage.Select(p => p.SeaLevelAltitude), medianAlt);

					// Accuracy gate relative to the median estimated horizontal error
					double accuracyThreshold = Math.Max(baseMoe + 0.5, baseMoe * 2.0);
					// Filter out any data point lying outside 2 standard deviations from the median in any dimension OR exceeding dynamic accuracy gate
					var filteredPositions = positionsToAverage.Where(p =>
						(p.Accuracy?.EstimatedHorizontalError == null || p.Accuracy.EstimatedHorizontalError <= accuracyThreshold) &&
						Math.Abs(p.Latitude - medianLat) <= 2.0 * stdDevLat &&
						Math.Abs(p.Longitude - medianLon) <= 2.0 * stdDevLon &&
						Math.Abs(p.SeaLevelAltitude - medianAlt) <= 2.0 * stdDevAlt
					).ToList();
					// If every point is filtered out, the plain average of all points is used
					// instead of returning nothing.
					if (filteredPositions.Count > 0)
					{
						double? avgHdop = filteredPositions.Average(p => p.Accuracy?.EstimatedHorizontalError);
						(latitude, longitude) = AverageGeocentric(filteredPositions);
						altitude = filteredPositions.Average(p => p.SeaLevelAltitude);
						if (avgHdop.HasValue)
						{
							accuracy.EstimatedHorizontalError = avgHdop;
						}
						excludedOutliers = positionsToAverage.Count - filteredPositions.Count;

						// Standard deviation in meters, from the median point to the point offset by the horizontal standard deviations
						stdDevMeters = GeoMath.GetDistance(new Point2D(medianLon, medianLat), new Point2D(medianLon + stdDevLon, medianLat + stdDevLat)).Meters;
					}
					else
					{
						ComputeUnfilteredAverage();
					}
				}
				else
				{
					ComputeUnfilteredAverage();
				}
			}

			// This average over all inputs is set before ComputeAverage runs, so when filtering
			// succeeds the filtered average replaces it.
			if (horizontalErrors.Count > 0)
			{
				double avgMoe = horizontalErrors.Average();
				if (avgMoe > 0) accuracy.EstimatedHorizontalError = avgMoe;
			}

			Speed? averageSpeed = null;
			if (countSpeed > 0)
			{
				averageSpeed = new Speed(totalSpeed.MetersPerSecond / countSpeed);
			}
			
			// stdDevMeters is reset here, after ComputeAverage has declared it, and before the
			// result is built; ComputeAverage runs afterwards, so a value it sets is kept.
			stdDevMeters = null;

			// The averaging time is the span from the first timestamp to the last, in collection
			// order, rounded to 4 decimals; it is null if either timestamp is missing.
			var ts = (positionsToAverage.LastOrDefault()?.TimeStamp - firstPosition?.TimeStamp);
			double? impliedMovesSeconds = ts.HasValue ? ts.Value.TotalSeconds : null;
			if (impliedMovesSeconds != null) impliedMovesSeconds = Math.Round((double)impliedMovesSeconds, 4);
			// ComputeAverage must run before the initializer below, because it assigns latitude,
			// longitude, altitude and the outlier count that the initializer reads.
			ComputeAverage();
			GnssPosition ret = new()
			{
				Latitude = latitude,
				Longitude = longitude,
				SeaLevelAltitude = altitude,
				GeoidHeight = averageGeoidHeight,
				GeoidModelName = string.IsNullOrEmpty(geoidModelName) ? null : geoidModelName,
				Speed = averageSpeed,
				Accuracy = accuracy,
				TrueHeading = trueHeadingAccumulator.Average,
				MagneticHeading = magneticHeadingAccumulator.Average,
				FixType = fixType,
				FixQuality = fixQuality,
				SatellitesInFix = totalSatellites,
				TimeStamp = positionsToAverage.Last().TimeStamp,
				AveragedPositions = positionsToAverage.Count,
				Srid = srid,
				SourceSrid = sourceSrid,
				CorrectionSource = correctionSource,
				PositionProviderName = positionProviderName,
				AverageTimeSeconds = impliedMovesSeconds,
				OutlierCount = excludedOutliers,
				PositionSourceType = positionSource ?? PositionSourceType.UserDefined,
				AntennaHeight = antennaHeight,
				StandardDeviation = stdDevMeters
			};
			return ret;
		}

		#endregion

		#region averaging helpers

		/// <summary>
		/// Computes the geocentric mean of a collection of positions using proper 3D Cartesian averaging.
		/// </summary>
		/// <param name="positions">The collection of positions to average.</param>
		/// <returns>A tuple containing the averaged latitude and longitude in degrees.</returns>
		private static (double latitude, double longitude) AverageGeocentric(ICollection<GnssPosition> positions)
		{
			// Use standard WGS84 ellipsoid parameters for the geocentric calculation
			double a = ProjNet.CoordinateSystems.Ellipsoid.WGS84.SemiMajorAxis;
			double f = ProjNet.CoordinateSystems.Ellipsoid.WGS84.InverseFlattening;

			double sumX = 0.0;
			double sumY = 0.0;
			double sumZ = 0.0;

			foreach (GnssPosition positionToAverage in positions)
			{
				// Use ellipsoidal height when available. Otherwise, mean sea level altitude.
				double height = positionToAverage.EllipsoidalHeight ?? positionToAverage.SeaLevelAltitude;
				// A NaN height is replaced by 0 so that one bad altitude does not turn the
				// geocentric sum into NaN.
				if (double.IsNaN(height)) height = 0;

				// Averaging in Earth-centred XYZ avoids the wrap at ±180° longitude that a plain
				// mean of degrees would get wrong; for example, 179° and -179° average to 180°,
				// not 0°.
				var (x, y, z) = CoordinateSystems.PreciseGeographicTransform.GeodeticToGeocentric(
					positionToAverage.Longitude * DegToRad,
					positionToAverage.Latitude * DegToRad,
					height,
					a,
					f
				);

				sumX += x;
				sumY += y;
				sumZ += z;
			}

			// Compute the mean vector
			var (lon, lat, _) = CoordinateSystems.PreciseGeographicTransform.GeocentricToGeodetic(
				sumX / positions.Count,
				sumY / positions.Count,
				sumZ / positions.Count,
				a,
				f
			);

			return (lat * RadToDeg, lon * RadToDeg);
		}

		/// <summary>
		/// Get the median of an enumerable list.
		/// </summary>
		/// <param name="values">The source values</param>
		/// <returns>The mathematical center of the distribution by index relative to its size</returns>
		private static double GetMedian(IEnumerable<double> values)
		{
			// The values are sorted once; an even count averages the two middle values, so the
			// median of {1,2,3,4} is 2.5.
			var sortedValues = values.OrderBy(v => v).ToList();
			int count = sortedValues.Count;
			if (count % 2 == 0)
			{
				// Even number of items: average of two middle values
				return (sortedValues[(count / 2) - 1] + sortedValues[count / 2]) / 2.0;
			}
			
			// Odd number of items
			return sortedValues[count / 2];
		}

		/// <summary>
		/// Compute the standard deviation of a list of doubles.
		/// </summary>
		/// <param name="values">Input values</param>
		/// <param name="median">The median of the set</param>
		/// <returns>The Standard Deviation from the median</returns>
		private static double GetStandardDeviation(IEnumerable<double> values, double median)
		{
			// This is the root-mean-square distance from the median, not from the mean, so it is
			// never smaller than the ordinary standard deviation.
			double variance = values.Select(v => Math.Pow(v - median, 2)).Average();
			return Math.Sqrt(variance);
		}

		#endregion

		#region public instance methods

		/// <summary>
		/// Returns the color for the position based on estimated horizontal error. Green when the estimated horizontal error is below 0.1m, light green
		/// below 1m, amber below 5m and red otherwise. Returns null when the estimated horizontal error is not known.
		/// </summary>
		public static string? GetAccuracyColor(GnssPosition position)
		{
			if (position.Accuracy?.EstimatedHorizontalError != null)
			{
				var error = position.Accuracy.EstimatedHorizontalError.Value;

				if (error < 0.1)
				{
					return BestFixColor;
				}

				if (error < 1.0)
				{
					return LightGreenColor;
				}

				if (error < 5.0)
				{
					return ResolvingFixColor;
				}

				return PoorFixColor;
			}

			return null;
		}

		public string GetGnssQualityColor()
		{
			return GetGnssQualityColor(this);
		}

		/// <summary>
		/// Returns the color used to represent the position quality.
		/// </summary>
		/// <param name="position"></param>
		/// <returns></returns>
		public static string GetGnssQualityColor(GnssPosition position)
		{
			if (position == null)
			{
				return NoPositionColor;
			}
			string color;
			switch (position.FixQuality)
			{
				case FixQuality.Invalid:
					color = PoorFixColor;
					break;
				case FixQuality.GPS:
				case FixQuality.RTKFloat:
					color = ResolvingFixColor;
					break;
				case FixQuality.DGPS:
				case FixQuality.PPS:
				case FixQuality.RTK:
					color = BestFixColor;
					break;
				case FixQuality.DeadReckoning:
				case FixQuality.Manual:
				case FixQuality.Simulation:
					color = SimulatedFixColor;
					break;
				case FixQuality.WAAS:
					color = BlueColor;
					break;
				default:
					// Fix qualities that are not listed fall back to the accuracy colour, and to
					// the no-position colour when no error estimate is known.
					color = GetAccuracyColor(position) ?? NoPositionColor;
					break;
			}

			return color;
		}

		/// <summary>
		/// Returns true if the left GeoPosition is equivalent to the right GeoPosition.
		/// </summary>
		/// <param name="left"></param>
		/// <param name="right"></param>
		/// <returns></returns>
		public static bool operator ==(GnssPosition left, GnssPosition right)
		{
			return Equals(left, right);
		}

		/// <summary>
		/// Returns true if the left GeoPosition is not equivalent to the right GeoPosition.
		/// </summary>
		/// <param name="left"></param>
		/// <param name="right"></param>
		/// <returns></returns>
		public static bool operator !=(GnssPosition left, GnssPosition right)
		{
			return !Equals(left, right);
		}

		/// <summary>
		/// Formats a single double value into a string.
		/// </summary>
		/// <param name="position"></param>
		/// <param name="format"></param>
		/// <param name="formatProvider"></param>
		/// <param name="isLongitude"></param>
		/// <returns></returns>
		public static string ToString(double position, string format, IFormatProvider formatProvider, bool isLongitude)
		{
			char positive = 'N';
			char negative = 'S';
			if (isLongitude)
			{
				positive = 'E';
				negative = 'W';
			}
			return ToString(format, formatProvider, position, negative, positive);
		}

		/// <summary>
		/// Converts a decimal degrees value to a string.
		/// </summary>
		/// <param name="format">The format string. 
        /// Must contain D (degrees) and can optionally contain M (minutes), S (Seconds) or
        /// I (indicator, either N/S or E/W).</param>
		/// <param name="formatProvider">Format provider. Defaults to the current thread culture.</param>
		/// <param name="decimalDegrees">Value to output</param>
		/// <param name="negativeIndicator">Indicator to use when the OutputType is I and the value is negative.</param>
		/// <param name="positiveIndicator">Indicator to use when the OutputType is I and the value is zero or above.</param>
		/// <returns>Formatted string.</returns>
        public static string ToString(string format, IFormatProvider formatProvider, double decimalDegrees, char negativeIndicator, char positiveIndicator)
		{
			// Store original format string for error reporting
			var originalFormat = format;

			//Coerce the format to upper case so we don't have to deal with two checks for "D" and "d"
			format = format.ToUpperInvariant();

			// if no format was specified, the format is invalid
			if (string.IsNullOrEmpty(format))
			{
				throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");
			}

			//If any character other than D, M, S, ., or I are present, the string is not in a valid format
			foreach (var c in format)
			{
				// Whitespace is accepted even when it is not in ValidFormatCharacters, so tabs and
				// other spacing in the format are allowed.
				if (!char.IsWhiteSpace(c) && !ValidFormatCharacters.Contains(c.ToString()))
				{
					throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");
				}
			}

			//The output string always has to start with D or I
			if (!format.StartsWith("D") && !format.StartsWith("I"))
				throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");

			//The output string can only contain one I (at the beginning or the end)
			int dCount = 0;
			// Despite its name, dCount counts indicator characters; more than one 'I' is rejected.
			foreach (var c in format) if (c == 'I') dCount++;
			if (dCount > 1)
				throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");

			// get an instance of the stringbuilder
			StringBuilder formatBuilder = new(30);

			// used to track the previous format character, starts out as the degree char.
			char previousFormatChar = '0';
			char actualPreviousFormatChar = '0';

			// used to count the number of format chars and supresses the start zero
			// function..
			int formatCharCount = 0;

			// NaN has no degree representation, so null is returned instead of text.
			if (double.IsNaN(decimalDegrees))
			{
				return null;
			}

			// MUST promote to decimal and round, the type can not handle 15 significant
			// figures, 10 digit precision for seconds is really 15 significant figures.
			decimal decimalDegreesValue;
			try
			{
				// Converting to decimal keeps the rounding below exact; a double that is out of
				// decimal range yields null rather than an exception.
				decimalDegreesValue = Convert.ToDecimal(decimalDegrees);
			}
			catch (OverflowException)
			{
				return null;
			}

			// scan the format string to determine the required precision
			// find the .SSS occurence
			int periodLocation = format.IndexOf('.');
			bool periodLocationExists = periodLocation != -1;
			// A period as the last character leaves no decimal places to format and is rejected.
			if (periodLocationExists && periodLocation >= format.Length - 1)
			{
				throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");
			}

			var decimals = 0;
			// Count the D, M or S characters after the period; this count is the number of
			// decimals used for rounding and for the fractional output, so "DD.DDDD" gives 4.
			while (periodLocation + 1 + decimals < format.Length &&
				   // Allow Degrees, Minutes and Seconds
				   new[] { 'D', 'M', 'S' }.Contains(format[periodLocation + 1 + decimals]))
			{
				decimals++;
			}

			var minutes = format.Contains("M");
			var seconds = format.Contains("S");
			var indicators = format.Contains("I");

			if (periodLocationExists)
			{
				// round to the nearest thousandths place to insure that we don't get
				// something like: 30 60.000' because we cast the .99999 to an int.

				decimal sign = decimalDegreesValue < 0 ? -1 : 1;
				decimal absoluteDecimalDegrees = Math.Abs(decimalDegreesValue);
				if (seconds)
				{
					decimal degrees = Math.Floor(absoluteDecimalDegrees);
					decimal minutesFromDegrees = (absoluteDecimalDegrees - degrees) * 60;
					decimal secondsFromMinutes = Math.Floor(minutesFromDegrees);
					// Seconds are rounded to the requested decimals first, so a value of 59.9995
					// at two decimals becomes 60.00 and must be carried into the minutes below.
					decimal remainderSeconds = Math.Round((minutesFromDegrees - secondsFromMinutes) * 60, decimals, MidpointRounding.AwayFromZero);

					// Carry rounded seconds into minutes, then minutes into degrees, so the output
					// never shows 60 seconds or 60 minutes; for example 10° 59' 60" becomes 11° 0'
					// 0".
					if (remainderSeconds >= 60) {
						remainderSeconds -= 60;
						secondsFromMinutes += 1;
					}
					if (secondsFromMinutes >= 60) {
						secondsFromMinutes -= 60;
						degrees += 1;
					}

					// The rounded parts are folded back into one decimal value with the original
					// sign, and the later split into degrees, minutes and seconds starts from this
					// value.
					decimalDegreesValue = sign * (degrees + (secondsFromMinutes / 60) + (remainderSeconds / 3600));
				}
				else if (minutes)
				{
					decimal degrees = Math.Floor(absoluteDecimalDegrees);
					// Minutes are rounded to the requested decimals here; 59.9996 at three
					// decimals becomes 60.000 and is carried into the degrees below.
					decimal minutesFromDegrees = Math.Round((absoluteDecimalDegrees - degrees) * 60, decimals, MidpointRounding.AwayFromZero);
					if (minutesFromDegrees >= 60) {
						minutesFromDegrees -= 60;
						degrees += 1;
					}

					decimalDegreesValue = sign * (degrees + (minutesFromDegrees / 60));
				}
				else
				{
					decimalDegreesValue = Math.Round(decimalDegreesValue, decimals, MidpointRounding.AwayFromZero);
				}
			}

			var isWholeNumber = false;
			char wholeNumberType = '0';

			// get the pieces, degrees, minutes and seconds
			int decimalDegreesWhole = (int)decimalDegreesValue;
			decimal decimalDegreesMinutes = Math.Abs(decimalDegreesValue) - Math.Abs(decimalDegreesWhole);
			decimal decimalDegreesSeconds = decimalDegreesMinutes * 60;
			int integerDegreesMinutes = (int)decimalDegreesSeconds;
			// Adding Epsilon before truncating lets a value such as 29.9999999999 minutes count as
			// 30 whole minutes instead of 29 plus a fractional 59.99... seconds.
			int truncatedMinutes = (int)(decimalDegreesSeconds + Epsilon);

			// This is true if removing a epsilon would change the number by a whole
			// count.
			if (truncatedMinutes != integerDegreesMinutes) {
				integerDegreesMinutes = truncatedMinutes;
				decimalDegreesSeconds = ((decimalDegreesMinutes * 60) + Epsilon);
			}

			// get remaining fractions
			decimal decimalMinutes = Math.Abs(decimalDegreesSeconds) -
									 Math.Abs(integerDegreesMinutes);
			decimal secondsValue = decimalMinutes * 60;
			secondsValue = Math.Round(secondsValue, decimals);

			// these are the whole numbers only (no decimal part)
			int integerSecondsPlus = (int)secondsValue;

			// this is the fractional part
			decimal decimalSecondsFraction = Math.Abs(secondsValue) - Math.Abs(integerSecondsPlus);

			// Seconds cannot be shown without minutes, because the seconds value is taken from the
			// fractional minutes.
			if (seconds && !minutes)
			{
				// Can't have seconds without minutes
				throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");
			}

			// the format length, doesn't change...only need to compute once.
			int formatLen = format.Length;
			// idx = index of format string we are parsing
			int idx = 0;
			foreach (char formatChar in format)
			{
				char actualFormatChar = originalFormat[idx];
				idx++;
				// begin format string parsing logic.
				// Must be different than previous or we're at the end so we hit
				// the end.
				if (previousFormatChar != formatChar
					|| idx == formatLen
					|| (isWholeNumber && wholeNumberType != '0'))
				{
					// not the first time & previous is one of the valid flags
					// if the previous is '0' then we are just starting
					if (previousFormatChar != '0' && formatCharCount > 0)
					{
						// After-format modifications have already made things upper
						// only bother to insure that whitespace and degree characters
						// will not result in an exception.
						if (!char.IsWhiteSpace(formatChar))
						{
							if (isWholeNumber && wholeNumberType == '0')
							{
								if (formatChar != 'D' && formatChar != 'M' && formatChar != 'S' &&
									formatChar != 'I')
								{
									throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");
								}

								wholeNumberType = formatChar;
							}
							else if (isWholeNumber)
							{
								if (formatChar != 'D' || formatChar != 'M' || formatChar != 'S' ||
									formatChar != 'I')
								{
									throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");
								}
							}
						}

						// A lowercase format character selects the "G" format for the fractional
						// part and an uppercase one selects "N"; the format was upper-cased, so
						// the original string is compared to tell them apart.
						bool get = char.ToLower(previousFormatChar) == actualPreviousFormatChar;
						switch (previousFormatChar)
						{
							case 'I':
								// Double negative is still positive.
								formatBuilder.Append(decimalDegreesValue < 0
										? negativeIndicator
										: positiveIndicator);
								break;
							case 'D':
								// Assign number for degrees
								if (isWholeNumber)
								{
									SmartAppend(decimalDegreesMinutes, get ? "G" : "N", decimals,
										formatBuilder, formatProvider);
									formatBuilder.Append("°");
									break;
								}

								// Casting a value such as -0.5 to int gives 0, which loses the
								// sign, so the culture's negative sign is written by hand when
								// there is no indicator.
								if (!indicators && decimalDegreesWhole == 0 && decimalDegreesValue < 0)
								{
									var culture = (formatProvider as CultureInfo) ?? CultureInfo.CurrentCulture;
									// Need to append negative sign for round number <0 latitude.
									formatBuilder.Append(culture.NumberFormat.NegativeSign);
								}
								// With an indicator the hemisphere letter carries the sign, so the
								// degrees are written unsigned.
								formatBuilder.Append((indicators
									? Math.Abs(decimalDegreesWhole)
									: decimalDegreesWhole).ToString(formatProvider));
								if (minutes)
								{
									formatBuilder.Append("°");
								}
								break;
							case 'M':
								if (isWholeNumber)
								{
									SmartAppend(decimalMinutes, get ? "G" : "N", decimals,
										formatBuilder, formatProvider);
									formatBuilder.Append("'");
									break;
								}
								// Assign number for minutes
								formatBuilder.Append(
									(integerDegreesMinutes).ToString(formatProvider));
								if (seconds)
								{
									formatBuilder.Append("'");
								}
								break;
							case 'S':
								if (isWholeNumber)
								{
									SmartAppend(decimalSecondsFraction, get ? "G" : "N", decimals,
										formatBuilder, formatProvider);
									formatBuilder.Append("\"");
									break;
								}
								// Assume it is a SS or SS.SSSS+ format, use the cast number
								if (periodLocationExists)
								{
									formatBuilder.Append((integerSecondsPlus).ToString(formatProvider));
									break;
								}
								
								// Assume it is a whole number
								formatBuilder.Append((Math.Round(secondsValue)).ToString(formatProvider));
								
								break;
							case '.':
								// This should never happen, already parsed.
								if (isWholeNumber)
								{
									throw new ArgumentException(Resources.GnssPosition_InvalidFormatString, "format");
								}

								// Assign the decimal value from the provider.
								NumberFormatInfo numberFormat =
									(NumberFormatInfo)formatProvider.GetFormat(typeof(NumberFormatInfo));
								if (numberFormat != null)
								{
									formatBuilder.Append(numberFormat.NumberDecimalSeparator);
								}
								else
								{
									formatBuilder.Append('.');
								}

								// After the decimal separator has been written, the next group of
								// format characters prints only the fractional digits of the
								// preceding unit.
								isWholeNumber = true;
								// If the period is not the last format character, its digits are
								// written when the following group is reached; otherwise they are
								// written here.
								if (idx != formatLen)
								{
									break;
								}
								//
								//   fell into the DD.DDDD construct
								//
								switch (formatChar)
								{
									case 'D':
										SmartAppend(decimalDegreesMinutes, get ? "G" : "N", decimals, formatBuilder, formatProvider);
										formatBuilder.Append("°");
										break;
									case 'M':
										SmartAppend(decimalMinutes,
											get ? "G" : "N",
											decimals,
											formatBuilder, formatProvider);
										formatBuilder.Append("'");
										break;
									case 'S':
										SmartAppend(decimalSecondsFraction, get ? "G" : "N", decimals,
											formatBuilder, formatProvider);
										formatBuilder.Append("\"");
										break;
								}
								break;
							default:
								formatBuilder.Append(previousFormatChar);
								break;
						}
					}
					actualPreviousFormatChar = actualFormatChar;
					previousFormatChar = formatChar;
					formatCharCount = 1;
				}
				else
				{
					// keep track of how many times the character appears consecutively
					formatCharCount++;
				}
			}

			// add the last indicator if it exists
			if (previousFormatChar == 'I')
			{
				// Double negative is still positive.
				formatBuilder.Append(decimalDegreesValue < 0
						? negativeIndicator
						: positiveIndicator);
			}

			// value
			return formatBuilder.ToString();
		}

		/// <summary>
		/// Parses a string value into a double.
		/// </summary>
		/// <param name="stringValue">Value to be parsed.</param>
        /// <param name="format">
        /// The expected format of the string to be parsed.
        /// May contain D (degrees), M (minutes) and/or S (seconds) tokens. May optionally contain an
        /// I (indicator character, either N/S or E/W).
        /// </param>
        /// <param name="point">The parsed double value; will be set to double.NaN if stringValue was null or could not be parsed.</param>
		/// <param name="cultureInfo">Culture Info.</param>
        /// <returns>true if stringValue was successfully parsed; otherwise false.</returns>
		public static bool TryParse(string stringValue, string format, out double point, CultureInfo cultureInfo)
		{
			// Coerce the format to be all upper case so we don't have to contend with two checks for "D" and "d"
			format = format.ToUpper();

			if (string.IsNullOrEmpty(stringValue))
			{
				point = Double.NaN;
				return false;
			}

			if (string.IsNullOrEmpty(format))
			{
				point = Double.NaN;
				return false;
			}

			//If any character other than D, M, S, ., or I are present, the string is not in a valid format
			foreach (var c in format)
			{
				if (!ValidFormatCharacters.Contains(c.ToString()))
				{
					point = Double.NaN;
					return false;
				}
			}

			//The output string always has to start with D or I
			if (!format.StartsWith("D") && !format.StartsWith("I"))
			{
				point = Double.NaN;
				return false;
			}

			//The output string can only contain one I (at the beginning or the end)
			int dCount = 0;
			foreach (var c in format) if (c == 'I') dCount++;
			if (dCount > 1)
			{
				point = Double.NaN;
				return false;
			}

			//Whether we are expecting to encounter M and S
			bool containsMinutes = format.Contains("M");
			bool containsSeconds = format.Contains("S");
			bool containsIndicator = format.Contains("I");

			if (containsSeconds && !containsMinutes)
			{
				point = Double.NaN;
				return false;
			}

			//Strings for each value parsed as part of the main loop
			string degrees = string.Empty;
			string minutes = string.Empty;
			string seconds = string.Empty;

			//character previously encountered in the loop below
			char previousChar = '\0';

			//accumulates any unknown characters encountered in the loop below; these will be examined before being appended to degrees, minutes, or seconds
			string unknown = string.Empty;

			//The one ParseState for each character to contribute to this point. We are interested in storing in degrees, minutes, and seconds each
			//individually; we could do them together, but this makes it easier to handle direction indicators and error handling.
			ParseState parseState = ParseState.Start;

			//loop through the characters in the stringValue, building numbers as necessary
			foreach (char c in stringValue)
			{
				//note whether the char should be purged from the 'unknown' knowledge later
				bool purge = false;

				//character is a digit, so append it to the current number
				if (Char.IsDigit(c))
				{
					switch (parseState)
					{
						//we are at the very beginning
						case ParseState.Start:
							parseState = ParseState.Degrees;
							degrees += c;
							break;
						case ParseState.Degrees:
							degrees += c;
							break;
						case ParseState.Minutes:
							if (containsMinutes)
							{
								minutes += c;
							}
							else
							{
								point = Double.NaN;
								return false;
							}
							break;
						case ParseState.Seconds:
							if (containsSeconds)
							{
								seconds += c;
							}
							else
							{
								point = Double.NaN;
								return false;
							}
							break;
						//digits after the end of the number are ignored
						case ParseState.End:
							break;
						default:
							throw (new ArgumentOutOfRangeException());
					}
				}
				//degree symbol indicating that we are expecting minutes to follow
				else if (c == '°')
				{
					if (parseState != ParseState.Degrees)
					{
						point = Double.NaN;
						return false;
					}
					parseState = ParseState.Minutes;
				}
				//space indicating end of number
				else if (c == ' ')
				{
					//just a space after another space, ignore
					if (previousChar == ' ')
						continue;

					//assume that we are at the end of the number that was being parsed
					switch (parseState)
					{
						//we are at the very beginning; the space here is superfluous, but no harm done
						case ParseState.Start:
							parseState = ParseState.Degrees;
							break;
						//we are at the end of the number after parsing the degrees.
						case ParseState.Degrees:
							parseState = ParseState.Minutes;
							break;
						//we are at the end of the number after the minutes; however, if previous this is after a degree symbol, we don't
						//change the parse state because we expect to parse minutes from the string.
						case ParseState.Minutes:
							// A space that directly follows the degree symbol only separates the
							// symbol from the minutes, so the parser stays in the minutes state.
							if (previousChar == '°') break;
							parseState = ParseState.Seconds;
							break;
						//we are at the end of the number after the seconds; however, if previous this is after a single quote, we don't
						//change the parse state because we expect to parse seconds from the string
						case ParseState.Seconds:
							// Likewise, a space after a minute mark leaves the parser ready for
							// the seconds.
							if (previousChar == '\'') break;
							parseState = ParseState.End;
							break;
						case ParseState.End:
							break;
						default:
							throw (new ArgumentOutOfRangeException());
					}
				}
				//single quote indicating that we are expecting seconds to follow
				else if (c == '\'')
				{
					//it is an error to have a single quote anywhere but after the minutes
					if (parseState != ParseState.Minutes)
					{
						point = Double.NaN;
						return false;
					}
					parseState = ParseState.Seconds;
				}
				//double quote indicating that we are expecting the very end of the number to follow
				else if (c == '"')
				{
					//it is an error to have a double quote anywhere but after the seconds
					if (parseState != ParseState.Seconds)
					{
						point = Double.NaN;
						return false;
					}
					parseState = ParseState.End;
				}
				else //not a digit or one of the characters considered above, so probably a direction indicator
				{
					unknown += c;
					purge = true;

					// Characters that are not recognized collect in 'unknown' until they match a
					// hemisphere letter; a southern or western letter adds a negative sign in
					// front of the degrees.
					if (containsIndicator && ValidDirectionIndicators.Contains(unknown))
					{
						//convert the direction indicator (e.g. 'N') to an integer (e.g. 1)
						int? direction = DirectionIndicatorToInt(unknown);

						//if we were able to determine what the direction indicator was we alter the sign of the degrees accordingly
						if (direction.HasValue)
						{
							if (direction < 0)
							{
								if (string.IsNullOrEmpty(degrees))
								{
									degrees += cultureInfo.NumberFormat.NegativeSign;
								}
								else
								{
									degrees = degrees.Insert(0, cultureInfo.NumberFormat.NegativeSign);
								}
							}
						}
						unknown = string.Empty;
					}
					else
					{
						// When the format has an indicator, a minus sign in the text is rejected,
						// so the sign cannot be given twice.
						if (containsIndicator && cultureInfo.NumberFormat.NegativeSign == unknown)
						{
							point = Double.NaN;
							return false;
						}

						//assume that we are at the end of a number
						switch (parseState)
						{
							//negative sign preceding the degrees, or possibly a symbol at the end of the previous number
							case ParseState.Start:
							case ParseState.Degrees:
								if (unknown == cultureInfo.NumberFormat.NegativeSign)
								{
									degrees += unknown;
									unknown = string.Empty;
								}
								else if (unknown == cultureInfo.NumberFormat.NumberDecimalSeparator)
								{
									// A decimal separator inside the degrees is valid only for a
									// decimal-degrees format; when minutes or seconds are expected
									// it is rejected.
									if (containsSeconds || containsMinutes)
									{
										point = Double.NaN;
										return false;
									}
									degrees += unknown;
									unknown = string.Empty;
								}
								break;
							case ParseState.Minutes:
								if (unknown == cultureInfo.NumberFormat.NumberDecimalSeparator)
								{
									//see above; decimal separator could be part of the minutes, maintain character
									minutes += unknown;
									unknown = String.Empty;
								}
								break;
							case ParseState.Seconds:
								if (unknown == cultureInfo.NumberFormat.NumberDecimalSeparator)
								{
									//see above; decimal separator could be part of the seconds, maintain character
									seconds += unknown;
									unknown = String.Empty;
								}
								break;
							//any characters thrown out during this step are added to the unknown string, which we scrutinize up above, so we don't actually have to do anything here.
							case ParseState.End:
								break;
							default:
								throw (new ArgumentOutOfRangeException());
						}
					}
				}

				//have to remove characters from the unknown variable after they were consumed while parsing, or we end up throwing way to much away
				if (!purge)
				{
					//we threw some characters away earlier without purging them; check if it was whitespace, and fail if it was not
					if (unknown != String.Empty && unknown.Length > 0)
					{
						foreach (var t in unknown)
						{
							if (!char.IsWhiteSpace(t))
							{
								point = Double.NaN;
								return false;
							}
						}
					}

					//throw likely garbage away
					unknown = String.Empty;
				}

				previousChar = c;
			}

			//final check to see if we threw something away that wasn't whitespace
			if (!String.IsNullOrEmpty(unknown))
			{
				foreach (var t in unknown)
				{
					if (!char.IsWhiteSpace(t))
					{
						point = Double.NaN;
						return false;
					}
				}
			}

			//
			//     DONE PARSING; ASSEMBLE FINAL NUMBER
			//

			//number of degrees
			double parsedDegrees;

			//convert the degrees string to a number
			if (!Double.TryParse(degrees, NumberStyles.Float | NumberStyles.AllowThousands, cultureInfo, out parsedDegrees))
			{
				point = Double.NaN;
				return false;
			}

			int sign = 1;
			//special handling required for negative signs; essentially, we want the minutes and seconds components to be the same sign as the degrees, or
			//you end up with 10' 30' 900'' being the equivalent of -10.66666' using the regular mathematical method.
			if (parsedDegrees < 0 || degrees.StartsWith(cultureInfo.NumberFormat.NegativeSign, StringComparison.Ordinal))
			{
				// Minutes and seconds take the sign of the degrees, so "-10 30" parses as -10.5,
				// not -9.5.
				sign = -1;
			}

			//Number of minutes, if minutes are expected to be part of the number, or we have to look for seconds
			if (containsMinutes && !String.IsNullOrEmpty(minutes))
			{
				double minutesNumber;

				//parse the minutes string into an actual number now.
				if (!Double.TryParse(minutes, NumberStyles.Float | NumberStyles.AllowThousands, cultureInfo, out minutesNumber))
				{
					point = Double.NaN;
					return false;
				}

				//number of seconds, if we are to parse them
				if (containsSeconds && !String.IsNullOrEmpty(seconds))
				{
					double secondsNumber;
					if (!Double.TryParse(seconds, NumberStyles.Float | NumberStyles.AllowThousands, cultureInfo, out secondsNumber))
					{
						point = Double.NaN;
						return false;
					}

					// For example, 10° 30' 36" gives 10 + 30/60 + 36/3600 = 10.51.
					point = ((parsedDegrees) + (minutesNumber / 60d * sign) + (secondsNumber / 60d / 60d * sign));
					return true;
				}

				//degrees and minutes only
				point = ((parsedDegrees) + (minutesNumber / 60d * sign));
				return true;
			}

			point = parsedDegrees;
			return true;
		}

		/// <summary>
		/// Converts a coordinate string; degrees token followed by a decimal value if minutes are present (which may in turn be followed by a decimal value if seconds are present).
		/// </summary>
		/// <param name="axisValue"></param>
		/// <returns></returns>
		public static double? ParseCoordinate(string axisValue)
		{
			// The formats are tried from the simplest to the one with a hemisphere letter, and the
			// first one that parses is returned; a missing minutes or seconds part still parses
			// under a broader format.
			if (TryParse(axisValue, "DD.DDDDDDDD", out var coordinate, CultureInfo.CurrentCulture))
			{
				return coordinate;
			}

			if (TryParse(axisValue, "DD MM.MMMMMMM", out coordinate, CultureInfo.CurrentCulture))
			{
				return coordinate;
			}

			if (TryParse(axisValue, "DD MM SS.SSSSSS", out coordinate, CultureInfo.CurrentCulture))
			{
				return coordinate;
			}

			if (TryParse(axisValue, "DD MM SS.SSSSSS I", out coordinate, CultureInfo.CurrentCulture))
			{
				return coordinate;
			}
			
			return null;
		}

		#endregion

		#region private static methods

		/// <summary>
		/// Converts DegreesMinutes values into decimal degrees.
		/// </summary>
		/// <param name="degrees"></param>
		/// <param name="minutes"></param>
		/// <returns></returns>
		private static double DegreesMinutesToDecimal(int degrees, double minutes)
		{
			return degrees + (minutes / 60.0);
		}

		/// <summary>
		/// Converts a direction indicator to a sign.
		/// </summary>
		/// <param name="unknownChars">The direction indicator to convert; not case-sensitive</param>
		/// <returns><em>1</em> or <em>-1</em> if the indicator can be converted, otherwise null</returns>
		/// <remarks></remarks>
		private static int? DirectionIndicatorToInt(string unknownChars)
		{
			var ind = unknownChars.ToUpper();

			if (ind.Equals(Properties.Resources.Abr_N) || ind.Equals(Properties.Resources.Abr_E))
			{
				return 1;
			}

			if (ind.Equals(Properties.Resources.Abr_W) || ind.Equals(Properties.Resources.Abr_S))
			{
				return -1;
			}

			return null;
		}

		/// <summary>
		/// Appends only the decimal portion of the number. Removing the leading zero.
		/// </summary>
		/// <param name="decimalValue">formatted value.</param>
		/// <param name="stringBuilder">where to append the result.</param>
		/// <param name="formatType">argument for the toString method.</param>
		/// <param name="decimalPlaces">decimal places.</param>
		/// <param name="formatProvider">Needed to get the sperator char</param>
		private static void SmartAppend(decimal decimalValue, string formatType, int decimalPlaces,
			StringBuilder stringBuilder, IFormatProvider formatProvider)
		{
			// This builds a format such as "N4" or "G4" from the type letter and the number of
			// decimal places.
			var value = decimalValue.ToString(string.Format(formatProvider, "{1}{0}", decimalPlaces, formatType));

			// the can only be a leading zero or "0."...in which case we have nothing to
			// append.
			if (value.Length > 2)
			{
				// if it has the E-5 construct, then it is a very small number, pop the
				// zero.
				if (value.Contains("E-"))
				{
					int indexOfE = value.IndexOf("E-", StringComparison.OrdinalIgnoreCase);
					try
					{
						string scientificNotation = value.Substring(indexOfE + 2);
						// When the exponent is larger than the number of decimal places, the
						// digits would round to zero, so the trailing separator is removed and
						// nothing is appended.
						if (Convert.ToInt32(scientificNotation) > decimalPlaces)
						{
							// Appears to always be zero in these situations
							stringBuilder.Remove(stringBuilder.Length - 1, 1);
							return;
						}
						else
						{
							string customFormat = $"#."; // yes # is acceptable in the real format
							for (int i = 0; i < decimalPlaces; i++) {
								customFormat += "#";
							}
							value = decimalValue.ToString(customFormat, formatProvider).Replace(".", "");
							stringBuilder.Append(value);
						}
					}
					catch (FormatException)
					{
					}
					catch (ArgumentOutOfRangeException)
					{
						//Caused by potential index -2 that indicates a bad value or format string
					}
					catch (OverflowException)
					{
					}
				}
				else
				{
					// includes the leading decimal point
					value = value.Substring(2);
					stringBuilder.Append(value);
					return;
				}
			}
			else
			{
				// This removes the decimal separator appended just before, because there are no
				// fractional digits to follow it.
				stringBuilder.Remove(stringBuilder.Length - 1, 1);
			}
		}

		#endregion

		#region override

		/// <summary>
		/// Returns true if obj is a GeoPosition and is equivalent to this one.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(Object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (ReferenceEquals(this, obj))
			{
				return true;
			}
			// The run-time types must match exactly, so a derived type is never equal to a base
			// GnssPosition with the same values.
			return obj.GetType() == GetType() && Equals((GnssPosition)obj);
		}

		/// <summary>
		/// Returns the TimeSpan from the last FixTime.
		/// </summary>
		/// <returns></returns>
		public TimeSpan GetElapsedTime()
		{
			if (_receiveTime.HasValue)
			{
				// Elapsed time is the age of the fix when it was received plus the time measured
				// by the stopwatch since then, so it does not depend on later changes to the wall
				// clock.
				return TimeSpan.FromTicks((_stopWatch?.Elapsed.Ticks ?? 0) + _receiveTimeOffset.Ticks);
			}

			if (TimeStamp.HasValue)
			{
				// Without a receive time, the elapsed time falls back to the wall clock minus the
				// sentence time.
				return DateTime.UtcNow - TimeStamp.Value;
			}

			throw new InvalidOperationException("No Receive time set to compute elapsed time");
		}

		/// <summary>
		/// Returns the elapsed time from the receive time to the provided DateTime.
		/// </summary>
		/// <param name="now"></param>
		/// <returns></returns>
		/// <exception cref="InvalidOperationException"></exception>
		public TimeSpan GetElapsedTime(DateTime now)
		{
			if (_receiveTime.HasValue)
			{
				return (now - _receiveTime).Value;
			}

			throw new InvalidOperationException("No Receive time set to compute elapsed time");
		}

		/// <summary>
		/// Returns the hashcode for this object.
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			unchecked
			{
				int hashCode = base.GetHashCode();
				hashCode = (hashCode * 397) ^ Longitude.GetHashCode();
				hashCode = (hashCode * 397) ^ Latitude.GetHashCode();
				hashCode = (hashCode * 397) ^ Speed.GetHashCode();
				hashCode = (hashCode * 397) ^ TimeStamp.GetHashCode();
				hashCode = (hashCode * 397) ^ (int)FixType;
				hashCode = (hashCode * 397) ^ (int)FixQuality;
				hashCode = (hashCode * 397) ^ SatellitesInFix;
				hashCode = (hashCode * 397) ^ (Accuracy != null ? Accuracy.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ TrueHeading.GetHashCode();
				return hashCode;
			}
		}

		/// <summary>
		/// Initializes this instance of GnssPosition from the specified position instance.
		/// </summary>
		/// <param name="position"></param>
		public void InitializeFromGeoPosition(GnssPosition position)
		{
			Accuracy = position.Accuracy;
			AntennaHeight = position.AntennaHeight;
			AveragedPositions = position.AveragedPositions;
			AverageTimeSeconds = position.AverageTimeSeconds;
			CorrectionAge = position.CorrectionAge;
			CorrectionSource = position.CorrectionSource;
			DifferentialReferenceStationId = position.DifferentialReferenceStationId;
			FixQuality = position.FixQuality;
			FixType = position.FixType;
			GeoidHeight = position.GeoidHeight;
			GeoidModelName = position.GeoidModelName;
			Latitude = position.Latitude;
			Longitude = position.Longitude;
			MagneticHeading = position.MagneticHeading;
			Original = position.Original;
			OutlierCount = position.OutlierCount;
			PositionProviderName = position.PositionProviderName;
			PositionSourceType = position.PositionSourceType;
			// ReceiveTime is set through its property, which restarts this instance's stopwatch
			// and recomputes its offset from now, so the copy's elapsed time restarts from the
			// moment of copying.
			ReceiveTime = position.ReceiveTime;
			SatellitesInFix = position.SatellitesInFix;
			SeaLevelAltitude = position.SeaLevelAltitude;
			Speed = position.Speed;
			Srid = position.Srid;
			SourceSrid = position.SourceSrid;
			StandardDeviation = position.StandardDeviation;
			// The timestamp is copied after the other fields; it passes through the UTC-converting
			// setter.
			TimeStamp = position.TimeStamp;
			TrueHeading = position.TrueHeading;
		}

		/// <summary>
		/// Returns the internal XY(Z).
		/// </summary>
		public RawXyz ToXyz()
		{
			return (RawXyz)this;
		}

		/// <summary>
		/// Returns the formatted this.
		/// </summary>
		/// <returns>String formatted using GeoPosition.StringFormat.</returns>
		public override string ToString()
		{
			return ToString(StringFormat, StringFormat);
		}

		/// <summary>
		/// Returns the GeoPosition as a string in the supplied format.
		/// </summary>
		/// <param name="latFormat">Formatting string to format the latitude.</param>
		/// <param name="lngFormat">Formatting string to format the longitude.</param>
		/// <returns></returns>
		public string ToString(string latFormat, string lngFormat)
		{
			return string.Format("{0}, {1}", ToStringLatitude(latFormat, CultureInfo.CurrentCulture),
				ToStringLongitude(lngFormat, CultureInfo.CurrentCulture));
		}

		/// <summary>
		/// Returns the GeoPosition as a string in the supplied format.
		/// </summary>
		/// <param name="format">Formatting string to use for the latitude and longitude.</param>
		/// <returns></returns>
		public string ToString(string format)
		{
			return string.Format("{0}, {1}", ToStringLatitude(format, CultureInfo.CurrentCulture),
				ToStringLongitude(format, CultureInfo.CurrentCulture));
		}

		/// <summary>
		/// Returns the GeoPosition as a string in the provided format. <seealso cref="ToString(string, IFormatProvider, double, char, char)"/>
		/// </summary>
		/// <param name="format">Formatting string to use when formatting the Latitude/Longitude</param>
		/// <param name="formatProvider">
		/// Format provider. Defaults to the current thread culture.
		/// </param>
		/// <returns></returns>
		public string ToString(string format, IFormatProvider formatProvider)
		{
			return string.Format("{0}, {1}", ToStringLatitude(format, formatProvider), ToStringLongitude(format, formatProvider));
		}

		/// <summary>
		/// Returns the position latitude as a string in the supplied format and <see cref="IFormatProvider"/> appropriate for the current culture. 
		/// </summary>
		/// <param name="format">Format string.</param>
		/// <param name="formatProvider"></param>
		/// <returns>Formatted string</returns>
		/// <see cref="ToString(string, IFormatProvider, double, char, char)"/>
		public string ToStringLatitude(string format, IFormatProvider formatProvider)
		{
			return ToString(format, formatProvider, Latitude, Resources.Abr_S.ToCharArray()[0],
				Resources.Abr_N.ToCharArray()[0]);
		}

		/// <summary>
		/// Returns the position longitude as a string in the supplied format and <see cref="IFormatProvider"/> appropriate for the current culture. 
		/// </summary>
		/// <param name="format"></param>
		/// <param name="formatProvider"></param>
		/// <returns></returns>
		public string ToStringLongitude(string format, IFormatProvider formatProvider)
		{
			return ToString(format, formatProvider, Longitude, Resources.Abr_W.ToCharArray()[0],
				Resources.Abr_E.ToCharArray()[0]);
		}

		#endregion

		#region protected overrides

		/// <summary>
		/// Returns true if this GeoPosition is equal to the other GeoPosition.
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		protected bool Equals(GnssPosition other)
		{
			if (!base.Equals(other))
			{
				return false;
			}
			if (!Latitude.Equals(other.Latitude))
			{
				return false;
			}
			if (!Longitude.Equals(other.Longitude))
			{
				return false;
			}
			if (!Speed.Equals(other.Speed))
			{
				return false;
			}
			if (!TimeStamp.Equals(other.TimeStamp))
			{
				return false;
			}
			return true;
		}

		#endregion
		}
