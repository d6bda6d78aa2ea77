/*
 * Immutable records with value equality describing queues, ports, packages, drivers and driver
 * files; they only carry data.
 */
namespace Minetra.Windows;

public sealed record RemovalQueue( string Name, string DriverName, string PortName, int Jobs, bool Shared, bool IsDefault );
/// <summary>
/// Monitor may be left out, and is then null.
/// </summary>
public sealed record RemovalPort( string Name, string Host, int Protocol, int PortNumber, string? Monitor = null );
public sealed record RemovalPackage(string Name, string Sha256);
public sealed record RemovalDriver(string Name, string Environment, string? Signature = null);
public sealed record RemovalDriverFile(string Path, string Sha256);
