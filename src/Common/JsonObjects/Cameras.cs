using System.Collections.Generic;

namespace Landanix.Plugin.Common.JsonObjects;

/// <summary>
/// A camera as the plug-in stores it; Selected marks it for backup.
/// </summary>
public class CameraEntity
{
    public long Id { get; set; }
    public string CameraId { get; set; }
    public string Name { get; set; }
    public bool Selected { get; set; }
    public DateTime PreviousBackupTime { get; set; }
}

public class CameraId
{
    public string Id { get; set; }
}

public class Cameras
{
    public List<CameraInfo> CameraList { get; set; } = new();
}

/// <summary>
/// A camera in the ACS camera list.
/// </summary>
public class CameraInfo
{
    public CameraId CameraId { get; set; }
    public string Name { get; set; }

    public static explicit operator CameraEntity(CameraInfo camera) => new() { CameraId = camera.CameraId.Id, Name = camera.Name };
}

public class Range
{
    public RangeData RangeData { get; set; }
}

public class RangeData
{
    public int StartIndex { get; set; }
    public int NumberOfElements { get; set; }
}

public class IntervalData
{
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset StopTime { get; set; }
}
