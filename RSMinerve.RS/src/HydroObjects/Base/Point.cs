namespace RSMinerve.RS.HydroObjects.Base
{
	/// <summary>
	/// Point X and Y
	/// </summary>
	public class Point
	{
		/// <summary>
		/// The parameterless constructor leaves X and Y at zero.
		/// </summary>
		public Point()
		{
		}

		public Point(double x, double y)
		{
			X = x;
			Y = y;
		}

		/// <summary>
		/// The X value
		/// </summary>
		public double X { get; set; }

		/// <summary>
		/// The Y value
		/// </summary>
		public double Y { get; set; }
	}
}
