/*
 * Data shapes for screens, display layouts and commands, serialized through Json with camelCase
 * names.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;

namespace VelmeVel.Player;

public record PhysicalScreen(string Id, string Name, int X, int Y, int Width, int Height, int Scale, bool Primary, bool Stable)
{
    public int DisplayIndex { get; init; }
    /// <summary>
    /// Bounds is rebuilt from X, Y, Width and Height on each access.
    /// </summary>
    public Rectangle Bounds => new(X, Y, Width, Height);
}

public class Geometry
{
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>
    /// A new assignment's window defaults to 720 by 450 at position 0,0.
    /// </summary>
    public int Width { get; set; } = 720;
    public int Height { get; set; } = 450;
}

public class Region
{
    public string ScreenId { get; set; } = "";
    public string DisplayId { get; set; } = "";
}

public class CanvasRegion
{
    public string ScreenId { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
}

public class Assignment
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "Display";
    public string DisplayId { get; set; } = "";
    /// <summary>
    /// An empty ExternalUrl means none is set, which is how Export reports it.
    /// </summary>
    public string ExternalUrl { get; set; } = "";
    public List<string> ScreenIds { get; set; } = new();
    /// <summary>
    /// Mode, GroupMode and Fit are free strings defaulting to "fullscreen", "single" and "contain";
    /// nothing here restricts them to other values.
    /// </summary>
    public string Mode { get; set; } = "fullscreen";
    public string GroupMode { get; set; } = "single";
    public List<Region> Regions { get; set; } = new();
    public Geometry Geometry { get; set; } = new();
    public bool AllowMove { get; set; } = true;
    public string Fit { get; set; } = "contain";
    public bool AlwaysOnTop { get; set; }
    public bool RememberPosition { get; set; }
    public List<CanvasRegion> Canvas { get; set; } = new();
    public int Bezel { get; set; }
}


public record AudioOutput(string DeviceId, string Label);

public class Layout
{
    public string AudioOutputDeviceId { get; set; } = "";
    public bool KeepScreensAwake { get; set; } = true;
    public Dictionary<string, string> ScreenNames { get; set; } = new();
    public List<Assignment> Assignments { get; set; } = new();
    public bool Startup { get; set; } = true;
    public bool Recovery { get; set; } = true;
}
/// <summary>
/// Candidate pairs an id and an Expires number with a full Layout.
/// </summary>
public class Candidate { public string Id { get; set; } = ""; public long Expires { get; set; } public Layout Config { get; set; } = new(); }
/// <summary>
/// RemoteCommand's Seconds stays 30 when the payload omits it.
/// </summary>
public class RemoteCommand { public string Id { get; set; } = ""; public string Action { get; set; } = ""; public int Seconds { get; set; } = 30; }
/// <summary>
/// PlaybackControl keeps Data as a raw JsonElement, leaving its content unparsed here.
/// </summary>
public class PlaybackControl { public string Id { get; set; } = ""; public string DisplayId { get; set; } = ""; public string Action { get; set; } = ""; public JsonElement Data { get; set; } }
