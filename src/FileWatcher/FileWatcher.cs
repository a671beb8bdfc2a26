namespace FileWatcher
{
	/// <summary>
	/// Use ArgumentType to distinguish to which of the distinct event types this argument object belongs.
	/// </summary>
	public enum ArgumentType
	{
		/// <summary>
		/// The notification indicates a common filesystem event.
		/// </summary>
		FileSystem,

		/// <summary>
		/// A renamed event.
		/// </summary>
		Renamed,

		/// <summary>
		/// An error has occured.
		/// </summary>
		Error,

		/// <summary>
		/// The notification indicates a standard event.
		/// </summary>
		StandardEvent,

		/// <summary>
		/// The notification indicates the availability of the path to watch.
		/// </summary>
		PathAvailability
	}

	/// <summary>
	/// Represents the method that will handle availability events.
	/// </summary>
	public delegate void PathAvailabilityHandler(object sender, PathAvailabilityEventArgs e);

	/// <summary>
	/// Represents the method that will handle everything except availability events.
	/// </summary>
	public delegate void WatcherEventHandler(object sender, WatcherEventArgs e);
	
	/// <summary>
	/// Represents the method that will handle every extended watcher event.
	/// </summary>
	public delegate void WatcherExEventHandler(object sender, WatcherExEventArgs e);
}
