using System;
using System.Collections.Generic;

namespace DorneBex.DataSync.Georeferencing;


/// <summary>
/// Ground Control Point for georeferencing.
/// Maps a pixel position in an image to a WGS84 Lat/Lon position.
/// </summary>
public partial record GroundControlPoint(
	/// <summary>
	/// Pixel X coordinate in the image (0 = left edge).
	/// </summary>
	double PixelX,
	/// <summary>
	/// Pixel Y coordinate in the image (0 = top edge).
	/// </summary>
	double PixelY,
	/// <summary>
	/// Longitude in WGS84 (decimal degrees, -180 to 180).
	/// </summary>
	double Longitude,
	/// <summary>
	/// Latitude in WGS84 (decimal degrees, -90 to 90).
	/// </summary>
	double Latitude,
	/// <summary>
	/// User-assigned identifier for this control point (e.g., "GCP1", "Corner-NW").
	/// </summary>
	string Id,
	/// <summary>
	/// X-axis residual after transformation. Represents error between expected and actual longitude for this point in degrees. Populated by <see cref="AffineTransformCalculator.Calculate" />.
	/// </summary>
	double ResidualX = 0,
	/// <summary>
	/// Y-axis residual after transformation. Represents error between expected and actual latitude for this point in degrees. Populated by <see cref="AffineTransformCalculator.Calculate" />.
	/// </summary>
	double ResidualY = 0
);

/// <summary>
/// Parameters for affine transformation from pixel coordinates to WGS84 coordinates.
/// The transformation is: lon = X0 + CrowLon*col + XwidthLon*row, lat = Y0 + Ycolumn*col + YwidthLat*row
/// where (col, row) are pixel coordinates in the scaled image (accounting for MaxZoomLevel downscaling).
/// </summary>
/// <remarks>
/// <para>This transform maps pixel positions to WGS84 coordinates (Lat/Lon). You can use it to convert
/// any pixel position to a Lat/Lon, then use CoordinateConverter to convert from Lat/Lon to different CRS (UTM, ENZ, MGRS).</para>
/// </remarks>
public partial record AffineTransformParameters(
	/// <summary>
	/// X offset - longitude of image origin (top-left corner).
	/// </summary>
	double X0,
	/// <summary>
	/// Longitude coefficient for the pixel X coordinate.
	/// </summary>
	double CrowLon,
	/// <summary>
	/// Longitude coefficient for the pixel Y coordinate.
	/// </summary>
	double XwidthLon,
	/// <summary>
	/// Y offset - latitude of image origin (top-left corner).
	/// </summary>
	double Y0,
	/// <summary>
	/// Latitude coefficient for the pixel X coordinate.
	/// </summary>
	double Ycolumn,
	/// <summary>
	/// Latitude coefficient for the pixel Y coordinate.
	/// </summary>
	double YwidthLat,
	/// <summary>
	/// X residual of the transformation in degrees of longitude.
	/// </summary>
	double ResidualLon = 0,
	/// <summary>
	/// Y residual of the transformation in degrees of latitude.
	/// </summary>
	double ResidualLat = 0,
	/// <summary>
	/// RMS error in degrees across all GCP points.
	/// This is the primary metric for georeferencing quality: lower is better.
	/// </summary>
	double RmsError = 0,
	/// <summary>
	/// Ground control points used to calculate this transformation. With residuals populated by <see cref="AffineTransformCalculator.Calculate" />.
	/// </summary>
	IReadOnlyList<GroundControlPoint>? ControlPoints = null,
	/// <summary>
	/// Maximum zoom level of the tile pyramid. Pixel coordinates are relative to this resolution.
	/// For 256x256 tiles: actual_pixel_x = col / 2^(MaxZoomLevel - 8), actual_pixel_y = row / 2^(MaxZoomLevel - 8).
	/// </summary>
	int MaxZoomLevel = 10
)
{
	// Transform and InverseTransform are declared in AffineTransformParameters.cs.

	/// <summary>
	/// Calculates image bounds in WGS84 coordinates based on the transform and image dimensions.
	/// </summary>
	/// <param name="imageWidth">Image width in pixels (full resolution, not tile size)</param>
	/// <param name="imageHeight">Image height in pixels (full resolution, not tile size)</param>
	/// <returns>Tuple of (minLon, minLat, maxLon, maxLat)</returns>
	public (double minLon, double minLat, double maxLon, double maxLat) CalculateImageBounds(int imageWidth, int imageHeight)
	{
		// Calculate coordinates of all four corners
		var (tlLon, tlLat) = Transform(0, 0); // Top-left
		// Corners use width and height, not width-1, so the bounds reach the outer edge of the
		// last pixel. All four corners are compared because any corner can be extreme once the
		// image is rotated.
		var (trLon, trLat) = Transform(imageWidth, 0); // Top-right
		var (blLon, blLat) = Transform(0, imageHeight); // Bottom-left
		var (brLon, brLat) = Transform(imageWidth, imageHeight); // Bottom-right

		// Find min/max across all corners
		var minLon = Math.Min(Math.Min(tlLon, trLon), Math.Min(blLon, brLon));
		var maxLon = Math.Max(Math.Max(tlLon, trLon), Math.Max(blLon, brLon));
		var minLat = Math.Min(Math.Min(tlLat, trLat), Math.Min(blLat, brLat));
		var maxLat = Math.Max(Math.Max(tlLat, trLat), Math.Max(blLat, brLat));

		return (minLon, minLat, maxLon, maxLat);
	}

}

public static class AffineTransformCalculator
{
	/// <summary>
	/// Three points fix the three unknowns per axis exactly, so with exactly three GCPs the
	/// residuals are zero up to rounding.
	/// </summary>
	public const int MinimumGcpCount = 3;
	/// <summary>
	/// Calculates affine transformation parameters using least squares regression.
	/// </summary>
	/// <param name="gcps">List of ground control points (minimum 3).</param>
	/// <returns>Affine transformation parameters.</returns>
	/// <exception cref="ArgumentException">Thrown if less than 3 GCPs are provided.</exception>
	/// <exception cref="InvalidOperationException">Thrown if the system is singular (degenerate configuration).</exception>
	public static AffineTransformParameters Calculate(
		IReadOnlyList<GroundControlPoint> gcps)
	{
		// Only the count is checked here. Collinear or coincident points pass this test and fail
		// later in SolveLinearSystem with an InvalidOperationException.
		if (gcps.Count < MinimumGcpCount)
		{
			throw new ArgumentException(
				$"At least {MinimumGcpCount} Ground Control Points are required for affine transformation. Got {gcps.Count}.",
				nameof(gcps));
		}

		var n = gcps.Count;

		// Build design matrix A and observation vectors
		// For a point (x, y) in pixel space -> px, py are pixel-space coordinates
		var A = new double[n, 3]; // Design matrix: [1.0, px, py]
		// Longitude and latitude are fitted independently against the same design matrix. A bad
		// fit on one axis does not affect the other.
		var bLon = new double[n]; // Longitude observations
		var bLat = new double[n]; // Latitude observations

		for (int i = 0; i < n; i++)
		{
			// The column of ones produces the offset terms X0 and Y0.
			A[i, 0] = 1.0;
			A[i, 1] = gcps[i].PixelX;
			A[i, 2] = gcps[i].PixelY;
			bLon[i] = gcps[i].Longitude;
			bLat[i] = gcps[i].Latitude;
		}

		// Solve least squares: (A^T * A) * x = A^T * b
		var lonParams = SolveLeastSquares(A, bLon);
		// Both solves use identical normal matrices, so a degenerate GCP layout throws on the
		// first solve.
		var latParams = SolveLeastSquares(A, bLat);

		// Create transformation
		var transform = new AffineTransformParameters(
			X0: lonParams[0],        // Longitude offset
			CrowLon: lonParams[1],  // Longitude coefficient for pixel X
			XwidthLon: lonParams[2],   // Longitude coefficient for pixel Y
			Y0: latParams[0],       // Latitude offset
			Ycolumn: latParams[1],  // Latitude coefficient for pixel X
			YwidthLat: latParams[2]);       // Latitude coefficient for pixel Y

		// Calculate residuals at GCP points (in degrees)
		var residualPoints = CalculateResiduals(gcps, transform);

		// Calculate RMS error in degrees
		var rmsErrorDegrees = CalculateRmsError(residualPoints);

		// Build final transformation parameters with the computed fields
		var finalParams = transform with
		{
			RmsError = rmsErrorDegrees, // Base degrees-based RMS error
			ControlPoints = residualPoints // Return points with residuals populated
		};

		// Only RmsError and ControlPoints are filled in. ResidualLon and ResidualLat stay 0, and
		// MaxZoomLevel keeps its default of 10.
		return finalParams;
	}

	/// <summary>
	/// Checks if the given GCPs can be used for affine transformation.
	/// </summary>
	/// <param name="gcps">List of ground control points</param>
	/// <returns>True if valid, false otherwise</returns>
	public static bool CanCalculateTransform(IReadOnlyList<GroundControlPoint> gcps)
	{
		if (gcps.Count < MinimumGcpCount)
		{
			return false;
		}

		// Check for collinear points
		// Points are collinear if the area of the triangle formed by any 3 points is zero
		var p0 = gcps[0];

		// Find two different points to form a line
		int p1Index = -1;
		// Looks for the first point that differs from p0 by more than 1e-10 on either axis, to
		// define a direction.
		for (int i = 1; i < gcps.Count; i++)
		{
			if (Math.Abs(gcps[i].PixelX - p0.PixelX) > 1e-10 ||
				Math.Abs(gcps[i].PixelY - p0.PixelY) > 1e-10)
			{
				p1Index = i;
				break;
			}
		}

		if (p1Index == -1)
		{
			return false; // All points are the same
		}

		var p1 = gcps[p1Index];
		var dx1 = p1.PixelX - p0.PixelX;
		var dy1 = p1.PixelY - p0.PixelY;

		// Check if other points are on the same line
		bool allCollinear = true;
		// The cross product of p0→p1 and p0→pi is twice the triangle area. p1 itself gives zero,
		// so it never ends the loop on its own.
		for (int i = 1; i < gcps.Count; i++)
		{
			var dx2 = gcps[i].PixelX - p0.PixelX;
			var dy2 = gcps[i].PixelY - p0.PixelY;
			var cross = dx2 * dy1 - dy2 * dx1;

			if (Math.Abs(cross) > 1e-10)
			{
				allCollinear = false;
				break;
			}
		}

		// This tests pixel geometry only, with its own tolerance. It does not ensure that the
		// pivot check in SolveLinearSystem, which works on the normal matrix, passes too.
		return !allCollinear; // Valid if not all points are collinear
	}

	/// <summary>
	/// Calculates the distance (error) between a GCP's expected position and the transformed position.
	/// This is used for calculating residuals in the transformation.
	/// </summary>
	/// <param name="transform">The affine transformation from pixel to WGS84</param>
	/// <param name="gcp">The ground control point to evaluate</param>
	/// <returns>Distance in pixels between expected and actual position</returns>
	public static double CalculatePixelResidual(
		AffineTransformParameters transform,
		GroundControlPoint gcp)
	{
		// Transform the map position back to pixel coordinates
		var (x, y) = transform.InverseTransform(gcp.Longitude, gcp.Latitude);
		// Calculate distance from expected position
		var dx = x - gcp.PixelX;
		var dy = y - gcp.PixelY;

		// This distance is in pixels, unlike the degree residuals stored on the points.
		// InverseTransform throws for a degenerate transform, and that exception is passed on.
		return Math.Sqrt(dx * dx + dy * dy);
	}

	/// <summary>
	/// Calculates the RMS (root mean square) error in pixels across all GCPs.
	/// </summary>
	/// <param name="gcps">List of GCPs to evaluate</param>
	/// <param name="transform">The affine transformation being evaluated</param>
	/// <returns>RMS error in pixels (lower is better)</returns>
	public static double CalculatePixelRmsError(
			AffineTransformParameters transform,
			IReadOnlyList<GroundControlPoint> gcps)

	{
		// An empty list returns 0 instead of dividing by zero.
		if (gcps.Count == 0)
		{
			return 0.0;
		}

		double sumSquaredError = 0.0;
		foreach (var gcp in gcps)
		{
			var residualDistance = CalculatePixelResidual(transform, gcp);
			sumSquaredError += residualDistance * residualDistance;
		}

		// Example: pixel residuals of 3 and 4 give sqrt((9 + 16) / 2) ≈ 3.54.
		return Math.Sqrt(sumSquaredError / gcps.Count);
	}

	private static IReadOnlyList<GroundControlPoint> CalculateResiduals(IReadOnlyList<GroundControlPoint> gcps, AffineTransformParameters transform)
	{
		var residualPoints = new List<GroundControlPoint>(gcps.Count);
		foreach (var gcp in gcps)
		{
			// Transform pixel to geographic coordinates
			var (lon, lat) = transform.Transform(gcp.PixelX, gcp.PixelY);

			// Calculate residual (error) in degrees
			var residualLon = gcp.Longitude - lon;
			var residualLat = gcp.Latitude - lat;

			// Each residual is observed minus predicted. The with-expression builds new records,
			// so the caller's list stays unchanged.
			residualPoints.Add(gcp with { ResidualX = residualLon, ResidualY = residualLat });
		}

		return residualPoints;
	}

	/// <summary>
	/// Calculates RMS (Root Mean Square) error from residual points.
	/// </summary>
	/// <param name="gcpsWithResiduals">Points with calculated ResidualX and ResidualY values</param>
	/// <returns>RMS error in degrees</returns>
	private static double CalculateRmsError(IReadOnlyList<GroundControlPoint> gcpsWithResiduals)
	{
		if (gcpsWithResiduals.Count == 0)
		{
			return 0.0;
		}

		double sumSquaredError = 0.0;
		foreach (var point in gcpsWithResiduals)
		{
			// Longitude and latitude degrees are weighted equally, even though a degree of
			// longitude covers less ground away from the equator.
			sumSquaredError += point.ResidualX * point.ResidualX + point.ResidualY * point.ResidualY;
		}

		return Math.Sqrt(sumSquaredError / gcpsWithResiduals.Count);
	}

	/// <summary>
	/// Solves a least squares system using normal equations: x = (A^T * A)^-1 * A^T * b
	/// </summary>
	private static double[] SolveLeastSquares(double[,] A, double[] b)
	{
		// m is the number of GCPs and n is 3, so the normal matrix is always 3x3, whatever the
		// point count.
		int m = A.GetLength(0); // Number of equations (rows)
		int n = A.GetLength(1); // Number of unknowns (columns)

		// Compute A^T * A
		var ATA = new double[n, n];
		for (int i = 0; i < n; i++)
		{
			for (int j = 0; j < n; j++)
			{
				double sum = 0;
				for (int k = 0; k < m; k++)
				{
					sum += A[k, i] * A[k, j];
				}
				ATA[i, j] = sum;
			}
		}

		// Compute A^T * b
		var ATb = new double[n];
		for (int i = 0; i < n; i++)
		{
			double sum = 0;
			for (int k = 0; k < m; k++)
			{
				sum += A[k, i] * b[k];
			}
			ATb[i] = sum;
		}

		// Solve (A^T * A) * x = A^T * b
		return SolveLinearSystem(ATA, ATb);
	}

	/// <summary>
	/// Solves linear system using Gaussian elimination with partial pivoting.
	/// </summary>
	private static double[] SolveLinearSystem(double[,] A, double[] b)
	{
		int n = b.Length;
		var augmented = new double[n, n + 1];

		// Copy A and b into augmented matrix
		for (int i = 0; i < n; i++)
		{
			for (int j = 0; j < n; j++)
			{
				augmented[i, j] = A[i, j];
			}
			augmented[i, n] = b[i];
		}

		// Forward elimination with partial pivoting
		for (int col = 0; col < n; col++)
		{
			// Find pivot
			int maxRow = col;
			// Partial pivoting picks the largest remaining magnitude in the column, which limits
			// rounding growth during elimination.
			double maxVal = Math.Abs(augmented[col, col]);

			for (int row = col + 1; row < n; row++)
			{
				if (Math.Abs(augmented[row, col]) > maxVal)
				{
					maxVal = Math.Abs(augmented[row, col]);
					maxRow = row;
				}
			}

			// Swap rows
			if (maxRow != col)
			{
				// Swapping starts at col because both rows are already zero to the left of it.
				for (int j = col; j <= n; j++)
				{
					(augmented[col, j], augmented[maxRow, j]) = (augmented[maxRow, j], augmented[col, j]);
				}
			}

			// Check for singular matrix
			if (Math.Abs(augmented[col, col]) < 1e-10)
			{
				// The 1e-10 check runs after pivoting, so it fires only when every remaining entry
				// in the column is that small.
				throw new InvalidOperationException(
					"The Ground Control Points result in a singular matrix. " +
					"This usually means the points are collinear or too close together. " +
					"Please select points that are well-distributed across the image.");
			}

			// Eliminate column below pivot
			for (int row = col + 1; row < n; row++)
			{
				// After this loop, every entry below the pivot in this column is zero.
				double factor = augmented[row, col] / augmented[col, col];
				for (int j = col; j <= n; j++)
				{
					augmented[row, j] -= factor * augmented[col, j];
				}
			}
		}

		// Back substitution
		var x = new double[n];
		for (int i = n - 1; i >= 0; i--)
		{
			double sum = augmented[i, n];
			for (int j = i + 1; j < n; j++)
			{
				sum -= augmented[i, j] * x[j];
			}
			// The diagonal is nonzero here because each pivot passed the singularity check.
			x[i] = sum / augmented[i, i];
		}

		return x;
	}
}
