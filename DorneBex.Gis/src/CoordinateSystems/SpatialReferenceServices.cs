/*
 * Converts points and raw coordinates between coordinate reference systems, holding a current
 * source and target system that callers set by EPSG code through the directory or by passing a
 * CoordinateSystem. When the geographic datums of the two systems differ, a projected source is
 * first unprojected with ProjNet, the horizontal shift is applied by PreciseGeographicTransform
 * with optional epoch-dependent WGS84 parameters from the directory's local cache, and the result
 * is reprojected if the target is projected. Otherwise a single ProjNet transformation is used,
 * cached per pair of authority codes in a concurrent dictionary. UTM zone, State Plane SRID and
 * area-of-use helpers sit alongside.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using DorneBex.Gis.Geometry;
using DorneBex.Gis.Positioning;
using NetTopologySuite.Geometries;

namespace DorneBex.Gis.CoordinateSystems
{
    public class SpatialReferenceServices : ISpatialReferenceServices
    {
        private readonly StatePlaneCrsIdentifierService _statePlaneCrsIdentifierService;

        /// <summary>
        /// Keyed by source and target authority codes. TransformViaProjNet rebuilds an entry whose
        /// systems no longer match by parameters, while EnsureTransformerExists adds an entry keyed
        /// by the current SourceSrid and TargetSrid only when none exists.
        /// </summary>
        private readonly ConcurrentDictionary<TransformIds, ICoordinateTransformation> _transformers = new();


        static SpatialReferenceServices()
        {
            // A static constructor runs once, before the first instance is created, so this
            // registration is in place before any transformation is built.
            LambertConformalConic1SP.Register();
        }

        /// <summary>
        /// Both SRIDs start at 4326 while the constructor sets both systems to the directory's
        /// WGS84 entry, so until one is updated the point Transform overloads see equal SRIDs and
        /// return without change.
        /// </summary>
        public int SourceSrid { get; private set; } = 4326;

        public int TargetSrid { get; private set; } = 4326;

        /// <summary>
        /// Initializes a new instance of the <see cref="SpatialReferenceServices"/> class that uses the given directory of known
        /// coordinate reference systems.
        /// </summary>
        /// <param name="directory">
        /// An alternative directory containing known Coordinate Reference Systems to be used as a repository of parameters for coordinate
        /// transformations and support software
        /// </param>
        public SpatialReferenceServices(ISpatialReferenceDirectory directory, ILogger logger)
        {
            Directory = directory ?? throw new ArgumentNullException(nameof(directory));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            CoordinateTransformationFactory = new CoordinateTransformationFactory();
            _statePlaneCrsIdentifierService = new StatePlaneCrsIdentifierService(logger);
            FromSystem = SpatialReferenceDirectory.Wgs84;
            ToSystem = SpatialReferenceDirectory.Wgs84;
        }

        public bool PreserveHeightsOnDatumShift { get; set; }

        public CoordinateTransformationFactory CoordinateTransformationFactory { get; }

        public CoordinateSystem? FromSystem { get; private set; }

        protected ILogger Logger { get; }

        public CoordinateSystem? ToSystem { get; private set; }

        public async Task UpdateTargetSrid(int targetSrid)
        {
            // Because the default is 4326, a call with 4326 on a new instance does no directory
            // lookup.
            if (targetSrid == TargetSrid)
            {
                return;
            }
            // The lookup is awaited before either property changes, so if it throws, ToSystem and
            // TargetSrid keep their previous values.
            ToSystem = await Directory.LookupCoordinateSystem(targetSrid, SpatialReferenceAuthority.Epsg).ConfigureAwait(false);
            TargetSrid = targetSrid;
            Logger.LogDebug("Target SRID: {0} {1}", targetSrid, ToSystem?.Name);
        }

        public async Task UpdateSourceSrid(int sourceSrid)
        {
            if (sourceSrid == SourceSrid)
            {
                return;
            }
            FromSystem = await Directory.LookupCoordinateSystem(sourceSrid, SpatialReferenceAuthority.Epsg).ConfigureAwait(false);
            SourceSrid = sourceSrid;
            Logger.LogDebug("Source SRID: {0} {1}", sourceSrid, FromSystem?.Name);
        }

        /// <summary>
        /// Sets the source coordinate system and takes <see cref="SourceSrid"/> from its authority code.
        /// </summary>
        /// <param name="fromSystem">
        /// An instance of <see cref="CoordinateSystem"/>, for example, a <see cref="ProjectedCoordinateSystem"/> or
        /// a <see cref="GeographicCoordinateSystem"/>
        /// </param>
        public void UpdateSourceSrid(CoordinateSystem? fromSystem)
        {
            // Systems are compared only by authority code, so passing a different instance with
            // the same code, or null when ToSystem/FromSystem is already null, changes nothing.
            if (FromSystem?.AuthorityCode == fromSystem?.AuthorityCode)
            {
                return;
            }
            FromSystem = fromSystem;
            if (fromSystem is not null)
            {
                SourceSrid = (int)fromSystem.AuthorityCode;
                Logger.LogInformation("Source SRID: {0} {1}", SourceSrid, fromSystem.Name);
            }
            else
            {
                // A source SRID of 0 marks "no system"; TransformAtEpoch then logs a warning and
                // leaves points unchanged.
                SourceSrid = 0;
            }
        }

        /// <summary>
        /// Sets the target coordinate system and takes <see cref="TargetSrid"/> from its authority code.
        /// </summary>
        /// <param name="toSystem">
        /// An instance of <see cref="CoordinateSystem"/>, for example, a <see cref="ProjectedCoordinateSystem"/> or
        /// a <see cref="GeographicCoordinateSystem"/>
        /// </param>
        public void UpdateTargetSrid(CoordinateSystem? toSystem)
        {
            if (ToSystem?.AuthorityCode == toSystem?.AuthorityCode)
            {
                return;
            }
            ToSystem = toSystem;
            if (toSystem is not null)
            {
                TargetSrid = (int)toSystem.AuthorityCode;
                Logger.LogInformation("Target SRID: {0} {1}", TargetSrid, toSystem.Name);
            }
            else
            {
                TargetSrid = 0;
            }
        }

        public ISpatialReferenceDirectory Directory { get; }

        /// <summary>
        /// Transform input <paramref name="point"/> from <see cref="SourceSrid"/> to <see cref="TargetSrid"/>
        /// </summary>
        /// <param name="point"></param>
        public void Transform<T>(T point)
            where T : Point2D
        {
            // With no explicit epoch, a GnssPosition that carries an Srid supplies its own
            // timestamp as the epoch.
            TransformAtEpoch(point, null);
        }

        /// <summary>
        /// Transform input <paramref name="point"/> from <see cref="SourceSrid"/> to <see cref="TargetSrid"/>
        /// </summary>
        /// <param name="point"></param>
        public void Transform<T>(T point, DateTime epoch)
            where T : Point2D
        {
            TransformAtEpoch(point, epoch.ToEpoch());
        }

        private void TransformAtEpoch<T>(T point, double? epoch)
            where T : Point2D
        {
            // The shortcut compares the instance SRIDs only, so a GnssPosition whose own Srid
            // differs is still returned untouched when SourceSrid equals TargetSrid.
            if (SourceSrid == TargetSrid)
            {
                return;
            }
            // A GnssPosition with an Srid overrides SourceSrid; for example Srid 6318 with
            // SourceSrid 4326 gives sourceSrid 6318.
            var sourceSrid = point is GnssPosition { Srid: { } pointSrid }
                             ? (int)pointSrid
                             : SourceSrid;
            if (epoch is null && point is GnssPosition { Srid: not null } gnssPosition)
            {
                epoch = gnssPosition.TimeStamp.ToEpoch();
            }
            // The point's source must match FromSystem's code; in the example above FromSystem
            // would need code 6318, otherwise the warning is logged and the point is left as it
            // was.
            if (sourceSrid is 0 || TargetSrid is 0 || FromSystem?.AuthorityCode != sourceSrid)
            {
                Logger.LogWarning("Cannot transform from '{0}' to '{1}'", sourceSrid, TargetSrid);
                return;
            }
            Transform(point, FromSystem, ToSystem!, epoch);
        }

        public async Task Transform<T>(int fromSrid, int toSrid, T point)
            where T : Point2D
        {
            // Only the given codes are used; SourceSrid, TargetSrid and the stored systems are not
            // changed.
            CoordinateSystem fromSystem = await Directory.LookupCoordinateSystem(fromSrid, SpatialReferenceAuthority.Epsg);
            CoordinateSystem toSystem = await Directory.LookupCoordinateSystem(toSrid, SpatialReferenceAuthority.Epsg);
            Transform(point, fromSystem, toSystem);
        }

        public void Transform<T>(T point, CoordinateSystem fromSystem, CoordinateSystem toSystem, double? epoch = null)
            where T : Point2D
        {
            // Projected CRSs: apply explicit WGS84 datum shifts (CORS / minutes) with
            // ITransformation — do not rely on Helmert-only custom transforms inside ProjNet.
            if (!ReferenceEquals(fromSystem, toSystem))
            {
                if (point is GnssPosition gnssPosition)
                {
                    epoch ??= gnssPosition.TimeStamp.ToEpoch();
                }

                // If either geographic system is null, DatumsDiffer returns false and the
                // conversion falls through to a single ProjNet transformation.
                var geoFrom = fromSystem.GetGeographicCrs();
                var geoTo = toSystem.GetGeographicCrs();
                if (DatumsDiffer(geoFrom, geoTo))
                {
                    Logger.LogTrace("applying datum shift from {0} to {1}", geoFrom.Name, geoTo.Name);

                    Wgs84ConversionInfo? fromDatumShift = null;
                    Wgs84ConversionInfo? toDatumShift = null;
                    // The source CRS's epoch parameters end up in the sourceOverride argument and
                    // the target's in targetOverride, both null when no epoch is known.
                    if (epoch is double epoch1)
                    {
                        toDatumShift = GetEpochDatumShift(geoFrom, epoch1);
                        fromDatumShift = GetEpochDatumShift(geoTo, epoch1);
                    }

                    // The datum shift works on geographic coordinates, so a projected source is
                    // first converted to its own geographic CRS.
                    if (fromSystem is ProjectedCoordinateSystem)
                    {
                        // NAD <=> WGS, for example
                        TransformViaProjNet(fromSystem, geoFrom, point);
                    }

                    // The height is read after unprojecting and written back after the shift, so
                    // when the flag is set only X and Y change during the datum shift.
                    double? height = PreserveHeightsOnDatumShift
                        ? (point as Point3D)?.Z
                        : null;

                    // Horizontal datum shift (geographic CRSs only)
                    ApplyPreciseGeographicTransform(geoFrom, geoTo, point, toDatumShift, fromDatumShift);

                    if (height is double actualHeight
                        && point is Point3D point3d)
                    {
                        point3d.Z = actualHeight;
                    }

                    // The shifted geographic coordinates are projected into the target system as
                    // the last step.
                    if (toSystem is ProjectedCoordinateSystem)
                    {
                        // WGS <=> NAD, for example
                        TransformViaProjNet(geoTo, toSystem, point);
                    }
                
                } 
                else
                {
                    // Same datum: one ProjNet transformation covers the whole conversion.
                    TransformViaProjNet(fromSystem, toSystem, point);
                }
            }

            if (point is GnssPosition gnss)
            {
                // The stamped Srid is the target system's code when positive, else TargetSrid when
                // positive, else null; for example a system with code -1 while TargetSrid is 0
                // gives null.
                gnss.Srid = toSystem.AuthorityCode <= 0L
                    ? TargetSrid <= 0 ? (long?)null : TargetSrid
                    : toSystem.AuthorityCode;
            }
        }

        private Wgs84ConversionInfo? GetEpochDatumShift(GeographicCoordinateSystem? geo, double epoch)
        {
            // Systems without a positive authority code have no cache entry to look up, so no
            // epoch override is used.
            if (geo is null || geo.AuthorityCode <= 0)
            {
                return null;
            }

            var crsParams = Directory?.LocalCache?.GetDatumShift(geo.AuthorityCode);
            var toDatumShift = crsParams?.AtEpoch(epoch);
            // Parameters that are all zero are returned as null rather than passed on as an
            // override.
            if (toDatumShift is null || toDatumShift.HasZeroValuesOnly)
            {
                return null;
            }
            return toDatumShift;
        }

        /// <summary>
        /// Reports a datum change only when every test below fails; a null system on either side
        /// counts as "same datum".
        /// </summary>
        private static bool DatumsDiffer(
            GeographicCoordinateSystem? geoFrom,
            GeographicCoordinateSystem? geoTo)
        {
            if (geoFrom is null)
            {
                return false;
            }

            if (geoTo is null)
            {
                return false;
            }

            if (geoFrom.HorizontalDatum.EqualParams(geoTo.HorizontalDatum))
            {
                return false;
            }

            if (geoFrom.IsHorizontalDatumMatch(geoTo))
            {
                return false;
            }

            // With no WGS84 shift parameters on either side and the same ellipsoid, there is
            // nothing to shift by, so the datums are treated as equal.
            if (!geoFrom.HasWgs84DatumShiftParameters()
                && !geoTo.HasWgs84DatumShiftParameters()
                && geoFrom.HorizontalDatum.Ellipsoid.EqualParams(geoTo.HorizontalDatum.Ellipsoid))
            {
                return false;
            }

            // Same name and the same positive authority code are treated as the same datum even if
            // the parameter checks above disagreed.
            if (geoFrom.Name == geoTo.Name
                && geoFrom.AuthorityCode == geoTo.AuthorityCode
                && geoFrom.AuthorityCode > 0)
            {
                return false;
            }

            return true;
        }

        private void TransformViaProjNet<T>(
            CoordinateSystem from, 
            CoordinateSystem to, 
            T point)
            where T : Point2D
        {
            // The cache key is the pair of authority codes; a cached transformation is reused only
            // when its systems match the given ones by parameters.
            TransformIds ids = new((int)from.AuthorityCode, (int)to.AuthorityCode);
            if (!_transformers.TryGetValue(ids, out var transformer)
                || !from.EqualParams(transformer.SourceCS)
                || !to.EqualParams(transformer.TargetCS))
            {
                transformer = CoordinateTransformationFactory.CreateFromCoordinateSystems(from, to);
                _transformers[ids] = transformer;
            }

            // A height of exactly 0 takes the 2D path, so Z stays 0; any other value, NaN
            // included, goes through the 3D transform.
            if (point is Point3D point3d && point3d.Z != 0.0)
            {
                (point.X, point.Y, point3d.Z) = transformer.MathTransform.Transform(point.X, point.Y, point3d.Z);
            }
            else
            {
                (point.X, point.Y) = transformer.MathTransform.Transform(point.X, point.Y);
            }
        }

        private static void ApplyPreciseGeographicTransform<T>(
            GeographicCoordinateSystem from,
            GeographicCoordinateSystem to,
            T point,
            Wgs84ConversionInfo? sourceOverride = null,
            Wgs84ConversionInfo? targetOverride = null)
            where T : Point2D
        {
            // NaN and zero heights use the 2D overload and leave Z as it was; only a real nonzero
            // height goes through the 3D form.
            if (point is Point3D point3d && !double.IsNaN(point3d.Z) && point3d.Z != 0.0)
            {
                (point.X, point.Y, point3d.Z) = PreciseGeographicTransform.Transform(
                    from,
                    to,
                    point.X,
                    point.Y,
                    point3d.Z,
                    sourceOverride,
                    targetOverride);
                return;
            }

            (point.X, point.Y) = PreciseGeographicTransform.Transform(
                from,
                to,
                point.X,
                point.Y,
                sourceOverride,
                targetOverride);
        }

        public (double x, double y) Transform(double x, double y)
        {
            return TransformAtEpoch(x, y, null);
        }

        public (double x, double y) Transform(double x, double y, DateTime epoch)
        {
            return TransformAtEpoch(x, y, epoch.ToEpoch());
        }

        private (double x, double y) TransformAtEpoch(double x, double y, double? epoch)
        {
            // Throws InvalidOperationException when no cache entry exists and either system is
            // unset; unlike the point overloads there is no SRID-equality shortcut here.
            EnsureTransformerExists();
            var point = new Point2D(x, y);
            Transform(point, FromSystem!, ToSystem!, epoch);
            return (point.X, point.Y);
        }

        public (double x, double y, double z) Transform(double x, double y, double z)
        {
            return TransformAtEpoch(x, y, z, null);
        }

        public (double x, double y, double z) Transform(double x, double y, double z, DateTime epoch)
        {
            return TransformAtEpoch(x, y, z, epoch.ToEpoch());
        }

        private (double x, double y, double z) TransformAtEpoch(double x, double y, double z, double? epoch)
        {
            // A NaN height is handled as a 2D transform and NaN is returned as Z, so it never
            // reaches the 3D math.
            if (double.IsNaN(z))
            {
                (var x1, var y1) = TransformAtEpoch(x, y, epoch);
                return (x1, y1, double.NaN);
            }
            EnsureTransformerExists();
            var point = new Point3D(x, y, z);
            Transform(point, FromSystem!, ToSystem!, epoch);
            return (point.X, point.Y, point.Z);
        }

        private void EnsureTransformerExists()
        {
            // An existing entry under the current SRID pair is accepted without comparing
            // parameters.
            TransformIds ids = new(SourceSrid, TargetSrid);
            if (!_transformers.TryGetValue(ids, out var transformer))
            {
                if (FromSystem is null || ToSystem is null)
                {
                    throw new InvalidOperationException("Update the source and target SRID before calling transform");
                }
                transformer = CoordinateTransformationFactory.CreateFromCoordinateSystems(FromSystem, ToSystem);
                _transformers[ids] = transformer;
            }
        }

        public static (int, string) GetUtmZone(Point2D point2D)
        {
            if (point2D == null)
            {
                return default;
            }
            // Zones are 6 degrees wide starting at -180, with X read as longitude; for example X =
            // -75 gives ceil(105 / 6) = ceil(17.5) = 18, and with Y = 40 the band is "18N". Y
            // below zero gives 'S'. A null point returns (0, null).
            var zone = (int)Math.Ceiling((point2D.X + 180) / 6);
            var band = $"{zone}{(point2D.Y < 0 ? 'S' : 'N')}";
            return (zone, band);
        }

        public int? GetStatePlaneSridForLocation(Point2D point2D)
        {
            if (point2D == null)
            {
                return null;
            }
            // The State Plane lookup takes a NetTopologySuite Point built from X and Y only.
            var search = new Point(point2D.X, point2D.Y);
            return _statePlaneCrsIdentifierService.GetStatePlaneSridForLocation(search);
        }

        /// <summary>
        /// Area of use for <paramref name="crs" />: the local cache entry when available, otherwise
        /// an estimate from <see cref="CrsExtentEstimator"/>.
        /// </summary>
        public async Task<CrsAreaOfUse?> GetAreaOfUse(CoordinateSystem? crs)
        {
            if (crs is null)
            {
                return null;
            }

            // The local cache is consulted only for positive authority codes; a missing entry
            // falls through to the estimate.
            if (crs.AuthorityCode > 0 && Directory?.LocalCache is not null)
            {
                var fromFile = await Directory.LocalCache.GetAreaOfUse(crs.AuthorityCode).ConfigureAwait(false);
                if (fromFile is not null)
                {
                    return fromFile;
                }
            }
            return CrsExtentEstimator.Estimate(crs, _statePlaneCrsIdentifierService);
        }

        /// <summary>
        /// A record struct compares by both codes, so equal pairs find the same dictionary entry.
        /// </summary>
        private record struct TransformIds(int FromSrid, int ToSrid);
    }
}
