namespace GClient.Particles;

/// <summary>Where a modifier runs: on each particle's own clock, on the emitter's clock for all
/// live particles, or on the emitter's clock for the particles it emits next.</summary>
internal enum ModScope { Local, Global, Emit }

/// <summary>When a modifier fires: once, repeatedly at a random interval, or continuously
/// across a time range.</summary>
internal enum ModSchedule { Once, Impulse, Range }

/// <summary>The particle value a modifier entry changes.</summary>
internal enum ModVar { X, Y, MoveX, MoveY, Angle, Speed, Rotation, Spin, StretchX, StretchY, Red, Green, Blue, Alpha, Zoom }

/// <summary>How a modifier entry combines its value with the particle's.</summary>
internal enum ModOp { Replace, Add, Multiply }
