/*
 * Shows a galaxy map that the viewer can zoom and pan. The constructor builds the map, camera and
 * HUD label, and _Ready finds them by path. Once the game files are found, the map loads, the view
 * resets and the label shows the counts.
 */
using Godot;
using OpenSWR.Data;

public partial class GalaxyOverview : Node2D
{
    const string Help = "Wheel: zoom   Right/middle drag: pan   Tab: sector names   Home: reset view";

    [Export] public string GameDir { get; set; } = "";

    GalaxyMap _map;
    Camera2D _camera;
    Label _info;

    /// <summary>
    /// The children are added here so that the "Map", "Camera" and "Hud/Info" paths resolve in
    /// _Ready.
    /// </summary>
    public GalaxyOverview()
    {
        AddChild(new GalaxyMap { Name = "Map" });
        AddChild(new Camera2D { Name = "Camera" });
        var hud = new CanvasLayer { Name = "Hud" };
        hud.AddChild(new Label { Name = "Info" });
        AddChild(hud);
    }

    public override void _Ready()
    {
        _map = GetNode<GalaxyMap>("Map");
        _camera = GetNode<Camera2D>("Camera");
        _info = GetNode<Label>("Hud/Info");
        // When the hover text is null, the help line replaces the sector and system counts.
        _map.HoverChanged += () => _info.Text = _map.HoverText ?? Help;

        GameFiles.Locate(this, GameDir, dir =>
        {
            _map.Load(dir);
            ResetView();
            _info.Text = $"{_map.SectorCount} sectors, {_map.SystemCount} systems.   {Help}";
        }, status => _info.Text = status);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        switch (e)
        {
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp }: Zoom(1.15f); break;
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelDown }: Zoom(1 / 1.15f); break;
            case InputEventMouseMotion { Relative: var delta }
                when Input.IsMouseButtonPressed(MouseButton.Right) || Input.IsMouseButtonPressed(MouseButton.Middle):
                _camera.Position -= delta / _camera.Zoom;
                break;
            case InputEventKey { Pressed: true, Keycode: Key.Tab }:
                _map.ShowSectors = !_map.ShowSectors;
                break;
            case InputEventKey { Pressed: true, Keycode: Key.Home }:
                ResetView();
                break;
        }
    }

    /// <summary>
    /// Each wheel step scales by 1.15, and the zoom stays between 0.5 and 12.
    /// </summary>
    void Zoom(float factor) =>
        _camera.Zoom = (_camera.Zoom * factor).Clamp(new Vector2(0.5f, 0.5f), new Vector2(12, 12));

    void ResetView()
    {
        // Centres the camera on the middle of the map at zoom 1.
        _camera.Position = _map.Size / 2;
        _camera.Zoom = Vector2.One;
    }
}
