namespace Minetra.Windows;

public sealed record RemovalQueue( string Name, string DriverName, string PortName, int Jobs, bool Shared, bool IsDefault );
public sealed record RemovalPort( string Name, string Host, int Protocol, int PortNumber, string? Monitor = null );
