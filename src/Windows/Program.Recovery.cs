namespace Minetra.Windows;
public sealed record RemovalPackage(string Name, string Sha256);
public sealed record RemovalDriver(string Name, string Environment, string? Signature = null);
public sealed record RemovalDriverFile(string Path, string Sha256);
