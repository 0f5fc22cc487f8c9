namespace Lanmedor.Core;

/// <summary>The free and total bytes a file system reports for the volume holding a path —
/// the durable area's own report (norm section on storage), which its floor
/// reads through the file system so a fake volume can state its bytes.</summary>
/// <param name="AvailableBytes">The bytes the volume will hand this process.</param>
/// <param name="TotalBytes">The volume's total size in bytes.</param>
public readonly record struct VolumeSpace(long AvailableBytes, long TotalBytes);
